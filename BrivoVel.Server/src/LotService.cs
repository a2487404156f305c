/*
 * Serves lot cards, lot movements and lot files for the active ERP user and company, with a demo
 * mode in which reads return empty or template data and writes are refused. Every public entry
 * point first runs Authorize, which loads the menu and checks the action permission for the
 * program of the given kind. Writes then compare the client's scope string and, for cards, the
 * record version taken when the card was opened. Each write runs in one serializable transaction
 * that covers the record, numbering, any kg stock slip and the business log, and commits only
 * after a final LotSourceRules.Verify call. Reads use a plain connection without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Şirket/kullanıcı her işlem başında doğrulanır; KG fişi/stok hareketi aynı SERIALIZABLE tx'te.
internal sealed class LotService
{
    /// <summary>
    /// All four are set only by the constructor. menu supplies the active user, company and
    /// connections and is loaded by Authorize, so its values are read on each use rather than
    /// copied into fields.
    /// </summary>
    private FormMenu menu; private ErpIdentityService identities; private ErpDatabaseSettings settings; private IConfiguration configuration;
    public LotService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
    { this.menu = menu; this.identities = identities; this.settings = settings; this.configuration = configuration; }
    /// <summary>
    /// Evaluated on every access, so a change to the settings or configuration takes effect on the
    /// next call. Demo is on when the ERP database settings are not configured or
    /// Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Identifies the user and company in force; user 7 in company 3 gives "7:3". It is sent to the
    /// client when a screen opens and compared again by DemandScope on every write.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// Returns the customer access that scopes the LotStore. The menu must be loaded before the
    /// active user and company number are read. Access is fetched for everyone, but only non-admins
    /// must also hold the named action permission for this kind's program, otherwise
    /// ErpAccessDeniedException is thrown.
    /// </summary>
    private async Task<CustomerAccess> Authorize(string kind, string action, CancellationToken ct)
    {
        var program = LotCardRules.Program(kind);
        // In demo there is no menu load or permission query and a fixed access value is returned,
        // so demo callers are never denied here.
        if (Demo) return new CustomerAccess(true, [], [], []);
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, program);
        if (!menu.AktifKullanici.Admin && !await identities.CustomerPermission(menu.AktifKullanici, action, ct, program)) throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// Guards every write. Demo refuses with 409, and so does a scope that differs from the current
    /// one, meaning the user or company switched after the screen opened.
    /// </summary>
    private void DemandScope(string scope)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda ERP lot kaydı yapılmaz.", 409);
        if (scope != Scope) throw new CardRuleException("Kullanıcı veya şirket değişti. Lot ekranını yeniden açın.", 409);
    }
    /// <summary>
    /// Keeps a card of one kind from being read or changed through another kind's endpoint. For any
    /// kind but "movements", the row's TURU must equal the type mapped from the kind, otherwise
    /// access is denied.
    /// </summary>
    private static void DemandCardKind(string kind, Dictionary<string, object?> row)
    {
        if (kind != "movements" && LotStore.I(row, "TURU") != LotCardRules.Type(kind)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// A store is bound to one connection, an optional transaction, the active company and the
    /// caller's access, so writes must build it inside their transaction.
    /// </summary>
    private LotStore Store(SqlConnection c, SqlTransaction? t, CustomerAccess a)
        => new(c, t, menu.SirketNo, settings.CommandTimeoutSeconds, a);
    /// <summary>
    /// Writes a business log entry for the record id. A before snapshot, when given, is also
    /// rendered as audit HTML labelled with the user's name and " · Web App".
    /// </summary>
    private async Task Log(SqlConnection c, SqlTransaction? t, int id, string description, bool add, bool delete, CancellationToken ct, Dictionary<string, object?>? before = null)
        => await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 19, 0, id, description, add, ct, delete,
            before == null ? null : RecordAuditHtml.Create(description, before, [], menu.SirketNo, menu.AktifKullanici.DisplayName + " · Web App"));
    /// <summary>
    /// Drops the binary Dokuman and Resim columns so audit snapshots carry only field values; the
    /// copy uses a case-insensitive key comparer.
    /// </summary>
    private static Dictionary<string, object?> Public(Dictionary<string, object?> row)
        => row.Where(p => p.Key is not ("Dokuman" or "Resim")).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Builds the screen definition. Any kind other than "products" or "raw" gets the movements
    /// title and columns, and the scope is "demo" in demo mode.
    /// </summary>
    internal async Task<object> Definition(string kind, CancellationToken ct)
    { await Authorize(kind, "Oku", ct); var title = kind == "products" ? "Lotlar" : kind == "raw" ? "Hammadde Lotları" : "Lot Hareketleri";
      var demo = Demo; var scope = Demo ? "demo" : Scope; var columns = kind == "products" ? LotCatalog.Products : kind == "raw" ? LotCatalog.Raw : LotCatalog.Movements;
      var can = Demo || menu.AktifKullanici.Admin;
      // allow ignores its field and is true only in demo or for admins. gate short-circuits for
      // them and queries the named permission otherwise.
      bool allow(string field) => can || menu.AktifKullanici.Admin; async Task<bool> gate(string field) { var b = allow(field); return b || await identities.CustomerPermission(menu.AktifKullanici, field, ct, LotCardRules.Program(kind)); }
      // Card deletion is offered only to admins or in demo, matching Delete's admin rule, while
      // movements need only Cikar. The && skips the permission query when the first part is false.
      return new { title, demo, scope, columns, can = new { add = await gate("Ekle"), edit = await gate("Duzenle"), delete = (kind == "movements" || Demo || menu.AktifKullanici.Admin) && await gate("Cikar") } }; }
    /// <summary>
    /// Demo returns an empty page. Otherwise movements and card kinds go to separate store queries
    /// on a connection opened for this call.
    /// </summary>
    internal async Task<object> List(string kind, LotListRequest input, CancellationToken ct)
    { var access = await Authorize(kind, "Oku", ct); if (Demo) return new { rows = Array.Empty<object>(), total = 0 };
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); return kind == "movements" ? await Store(cnn, null, access).Movements(input, ct) : await Store(cnn, null, access).List(kind, input, ct); }
    /// <summary>
    /// A null search is treated as empty, and the all flag is passed to the store unchanged.
    /// </summary>
    internal async Task<object> Materials(string kind, string search, CancellationToken ct, bool all = false)
    { var access = await Authorize(kind, "Oku", ct); if (Demo) return new { rows = Array.Empty<object>() };
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); return new { rows = await Store(cnn, null, access).Materials(search ?? "", ct, all) }; }
    internal async Task<object> Choices(string kind, string search, CancellationToken ct)
    { var access = await Authorize(kind, "Oku", ct); if (Demo) return new { rows = Array.Empty<object>() };
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); return new { rows = await Store(cnn, null, access).Choices(search ?? "", ct) }; }
    /// <summary>
    /// Returns null unless the material has OlcuMiktarHesaplasin boxed as true and a density value.
    /// A missing KesimTipi falls back to 3.
    /// </summary>
    private static CalcOutputs? CalculateKg(Dictionary<string, object?> material, DimInputs dimensions)
        => material.GetValueOrDefault("OlcuMiktarHesaplasin") is true && material.GetValueOrDefault("OlcuDensity_kg_m3") is { }
            ? OlcuHesaplayici.Compute(dimensions, LotStore.N(material, "OlcuDensity_kg_m3"), material.GetValueOrDefault("KesimTipi") == null ? 3 : LotStore.I(material, "KesimTipi"))
            : null;
    /// <summary>
    /// Previews the computed kg for a material and dimensions without saving anything.
    /// </summary>
    internal async Task<object> Calculate(string kind, LotDimensionRequest input, CancellationToken ct)
    {
        var access = await Authorize(kind, "Oku", ct);
        // Missing dimensions are rejected before the demo branch, so demo callers get the same
        // error.
        if (input.Dimensions == null) throw new ArgumentException("Lot ölçüleri eksik.");
        if (Demo) return new { calcKG = (decimal?)null };
        using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct);
        var result = CalculateKg(await Store(cnn, null, access).Material(input.MaterialId, ct), input.Dimensions);
        // The invariant culture keeps the decimal point, so 12.5 is sent as "12.5" even where the
        // server culture writes "12,5". The value is null when the material does not calculate kg.
        return new { calcKG = result?.CalcKG.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }
    internal async Task<object> Open(string kind, int id, bool copy, CancellationToken ct, int sourceLotId = 0)
    { var access = await Authorize(kind, id == 0 || copy ? "Ekle" : "Oku", ct);
      if (id < 0 || sourceLotId < 0) throw new ArgumentException("Lot seçimi geçersiz.");
      LotSourceRules.Verify();
      if (Demo) return new { id = 0, demo = true, lotno = "demo", scope = "", row = new Dictionary<string, object?> { ["TURU"] = 2, ["BELGETARIHI"] = DateTime.Today, ["SKTDATE"] = DateTime.Today.AddYears(2), ["SertifikaTarihi"] = DateTime.Today }, LotCardRules.Fields };
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); var store = Store(cnn, null, access);
      // A source lot takes priority over id when loading. A new card starts with TURU 2, today's
      // document and certificate dates and an expiry two years ahead, the same as the demo
      // template.
      var row = id > 0 || sourceLotId > 0 ? await store.Card(sourceLotId > 0 ? sourceLotId : id, ct) : new Dictionary<string, object?> { ["TURU"] = 2, ["BELGETARIHI"] = DateTime.Today, ["SKTDATE"] = DateTime.Today.AddYears(2), ["SertifikaTarihi"] = DateTime.Today };
      // The kind check covers an existing id, copies included, but not a row loaded from a source
      // lot.
      if (id > 0 && sourceLotId == 0) DemandCardKind(kind, row);
      // Only a plain edit carries the version that Save, FileSave and Delete later compare. New,
      // copied and source-based cards get an empty string.
      var version = id > 0 && !copy && sourceLotId == 0 ? CardRecordValues.Version(row) : "";
      // Only keys declared in LotCardRules.Fields reach the client, each converted by ClientValue.
      var values = row.Where(p => LotCardRules.Fields.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => LotStore.ClientValue(p.Value));
      // A copy or source-based card needs a new lot number, so LOTNO is blanked. A source lot also
      // clears pieces, total kg, width and length, so the new lot does not start with the source's
      // quantities.
      if (copy || sourceLotId > 0) { values["LOTNO"] = ""; if (sourceLotId > 0) foreach (var k in new[] { "ParcaAdeti", "ToplamKg", "En", "Boy" }) values[k] = null; }
      var material = LotStore.I(row, "MalzemeID") > 0 ? await store.Material(LotStore.I(row, "MalzemeID"), ct) : null;
      using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
      // The active department comes from the system database, not the company one. Single throws
      // when the user row is missing or duplicated.
      var defaults = (await SqlRowReader.Read(sys, null, "SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
      var departments = await store.Rows("SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", menu.SirketNo));
      // Restricted users see only the departments listed in their access.
      if (!access.Unrestricted) departments = departments.Where(d => access.Departments.Contains(LotStore.S(d, "id"))).ToList();
      // The kg entry holds the opened card's id, or 0 for a copy or source-based card.
      // selectedDepartment prefers the user's active department when it is listed, otherwise the
      // first listed id, or null when the list is empty.
      return new { kg = copy || sourceLotId > 0 ? 0 : id, scope = Scope, version = version, demo = false, values, definition = LotCardRules.Fields, material = material == null ? null : new { materialId = LotStore.I(material, "MalzemeId"), code = LotStore.S(material, "Kodu"), name = LotStore.S(material, "Adi") },
        sourceMaterialId = copy ? id : 0, hasImage = row.GetValueOrDefault("Resim") is byte[], hasDocument = row.GetValueOrDefault("Dokuman") is byte[],
        sourceLotId, sourceLocked = sourceLotId > 0, departments,
        selectedDepartment = departments.Any(d => LotStore.S(d, "id") == LotStore.S(defaults, "AktifBolum")) ? LotStore.S(defaults, "AktifBolum") : departments.FirstOrDefault()?.GetValueOrDefault("id") }; }
    /// <summary>
    /// Standard templates come from the scope read with 2 and dynamic ones from the scope read with
    /// 100, the same pairing Save uses when consuming a number. Restricted users may ask only for
    /// their own departments.
    /// </summary>
    internal async Task<object> Numbers(string kind, string department, CancellationToken ct)
    { var access = await Authorize(kind, "Oku", ct); if (Demo) return Array.Empty<object>();
      if (!access.Unrestricted && !access.Departments.Contains(department)) throw new ErpAccessDeniedException();
      using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
      var standard = await ErpNumbering.Read(c, null, new(menu.SirketNo, menu.AktifKullanici.Id, department, 19, 2), ct, false);
      var dynamic = await ErpNumbering.Read(c, null, new(menu.SirketNo, menu.AktifKullanici.Id, department, 19, 100), ct, false);
      return standard.Where(n => n.Mode == "standard").Concat(dynamic.Where(n => n.Mode == "dynamic")).ToArray(); }
    /// <summary>
    /// Steps run in this order inside one serializable transaction: source image copy, image
    /// action, version check, material fields and kg, number consumption for new cards, kept
    /// dimensions, card write, movement renumbering, kg stock slip, log, then a final authorization
    /// before commit.
    /// </summary>
    internal async Task<object> Save(LotCardSave input, CancellationToken ct)
    { var access = await Authorize(input.Kind, input.Id > 0 ? "Duzenle" : "Ekle", ct);
      DemandScope(input.Scope); LotSourceRules.Verify(); var values = LotCardRules.Normalize(input.Values);
      if (input.Id < 0 || input.SourceLotId < 0 || input.CuttingOrderId < 0) throw new ArgumentException("Lot kaydı geçersiz.");
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); using var tx = await cnn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
      var store = Store(cnn, (SqlTransaction)tx, access);
      // The source lot's image is copied first, so an explicit upload or clear below overrides it.
      if (input.SourceLotId > 0) { var source = await store.Card(input.SourceLotId, ct); values["Resim"] = source.GetValueOrDefault("Resim"); }
      if (input.Image is { } image)
      { if (image.Action is not ("upload" or "clear")) throw new ArgumentException("Lot resim işlemi geçersiz.");
        values["Resim"] = image.Action == "clear" ? null : MaterialFileRules.Decode("main", image.Base64, image.Name); }
      var old = input.Id > 0 ? await store.Card(input.Id, ct) : null;
      if (old != null) DemandCardKind(input.Kind, old);
      // Optimistic concurrency: the version from Open must still match, otherwise 409 is returned
      // and nothing is written.
      if (old != null && CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Lot kartı değişmiş. Yeniden açın.", 409);
      var materialId = LotStore.I(values, "MalzemeID");
      var material = materialId > 0 ? await store.Material(materialId, ct) : null;
      // A card without a found material is allowed only for unrestricted access.
      if (material == null && !access.Unrestricted) throw new ErpAccessDeniedException();
      // Product code and name always come from the material, overriding client values.
      if (material != null) { values["URUNKODU"] = LotStore.S(material, "Kodu"); values["URUNADI"] = LotStore.S(material, "Adi");
        // ToplamKg is recomputed from the dimensions, with ParcaAdeti defaulting to 1, and
        // replaces the client's total. The condition matches CalculateKg's, so the result is
        // non-null here.
        if (material.GetValueOrDefault("OlcuMiktarHesaplasin") is true && material.GetValueOrDefault("OlcuDensity_kg_m3") is not null)
        { var calc = CalculateKg(material, new() { OlcuL = Dec("Boy"), OlcuW = Dec("En"), OlcuTh = Dec("Yukseklik"),
            OlcuOuthDim = Dec("OlcuOuthDim"), OlcuIInnDim = Dec("OlcuIInnDim"), OlcuPiech = Dec("ParcaAdeti") ?? 1 })!;
          values["ToplamKg"] = calc.CalcKG; } }
      // Only new cards consume a number. A manual number equal to the current standard preview is
      // switched to the standard template, so that template's counter is consumed too.
      if (input.Id == 0) { var mode = input.NumberingMode; var templateId = input.NumberTemplateId; if (mode == "manual")
        { var standard = await ErpNumbering.Read(cnn, (SqlTransaction)tx, new(menu.SirketNo, menu.AktifKullanici.Id, input.Department, 19, 2), ct, false);
          if (standard.FirstOrDefault(n => n.Mode == "standard")?.Preview == LotStore.S(values, "LOTNO")) { mode = "standard"; templateId = standard.First(n => n.Mode == "standard").Id; } }
        // Scope 100 is used for dynamic mode and 2 otherwise, matching Numbers. The entering user
        // and terminal are stamped only on insert.
        await ErpNumbering.Consume(cnn, (SqlTransaction)tx, new(menu.SirketNo, menu.AktifKullanici.Id, input.Department, 19, mode == "dynamic" ? 100 : 2),
          mode, templateId, LotStore.S(values, "LOTNO"), ct, false); values["GIRENKULLANICI"] = menu.AktifKullanici.DisplayName + " · Web App"; values["GIRENTERMINAL"] = "Web App"; }
      // On edit, a dimension sent as null keeps its stored value, while a key that was not sent
      // stays absent.
      if (old != null)
        foreach (var key in new[] { "Agirlik", "En", "Boy", "Yukseklik" })
            if (values.TryGetValue(key, out var empty) && empty == null) values[key] = old.GetValueOrDefault(key);
      var id = await store.SaveCard(input.Id, values, ct);
      // Renaming a lot also rewrites LOTNO on its movement rows, which are keyed by LOTURUNYERIID.
      if (old != null && LotStore.S(old, "LOTNO") != LotStore.S(values, "LOTNO"))
        await store.Rows("UPDATE dbo.TBL_DEPO_LOTHAREKET SET LOTNO=@number WHERE LOTURUNYERIID=@id", ct, ("@number", LotStore.S(values, "LOTNO")), ("@id", id));
      // A kg stock slip is made only when requested, a material is known and ToplamKg is positive.
      // kgStock is the slip id, or null.
      var kgStock = input.KgStock && material != null && LotStore.N(values, "ToplamKg") > 0 ? await SaveKgStock(cnn, (SqlTransaction)tx, store, id, values, material, input, ct) : (int?)null;
      await Log(cnn, (SqlTransaction)tx, id, input.Id == 0 ? "Lot kartı ekledi" : "Lot kartı değiştirdi", input.Id == 0, false, ct, old == null ? null : Public(old));
      // Verify and authorization run again just before commit, so a permission lost during the
      // save throws and the transaction is disposed without committing.
      LotSourceRules.Verify(); await Authorize(input.Kind, input.Id > 0 ? "Duzenle" : "Ekle", ct); await tx.CommitAsync(ct);
      return new { id, kgStock };
      // A missing or null key gives null; any other value goes through Convert.ToDecimal.
      decimal? Dec(string key) => values.TryGetValue(key, out var value) && value != null ? Convert.ToDecimal(value) : null; }
    /// <summary>
    /// Books the lot's kg as a material slip inside the caller's transaction. It checks the
    /// department, access, an optional cutting order, the period lock, the slip number and a
    /// default warehouse, and consumes the number. It then writes the header, detail line, lot row
    /// and movement, links the detail and movement, and returns the header id.
    /// </summary>
    private async Task<int> SaveKgStock(SqlConnection c, SqlTransaction t, LotStore store, int lotId, Dictionary<string, object?> values, Dictionary<string, object?> material, LotCardSave input, CancellationToken ct)
    {
        // One timestamp is used for every row. Type 26 is used with a cutting order and 21
        // without, and the type also picks the lot and movement descriptions.
        var now = DateTime.Now; var type = input.CuttingOrderId > 0 ? 26 : 21; var user = menu.AktifKullanici; var name = user.DisplayName + " · Web App";
        // The department must be non-blank and exist exactly once for the company; HOLDLOCK keeps
        // it in place until commit.
        if (string.IsNullOrWhiteSpace(input.Department) || (await store.Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@company", menu.SirketNo), ("@department", input.Department))).Count != 1) throw new ArgumentException("Kg stok girişi için bölüm seçin.");
        // Access is fetched again rather than reused from Authorize, and the department must lie
        // within it.
        var stockAccess = await identities.CustomersAsync(user, menu.SirketNo, ct, LotCardRules.Program(input.Kind));
        if (!stockAccess.Unrestricted && !stockAccess.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        // A cutting order also needs Duzenle on program 2-2-3. The order must match this company
        // with Turu 2 and Durumu 0, and UPDLOCK with HOLDLOCK holds it. A missing order is
        // reported as access denied, and its department must also be accessible.
        if (input.CuttingOrderId > 0)
        {
            if (!user.Admin && !await identities.CustomerPermission(user, "Duzenle", ct, "2-2-3")) throw new ErpAccessDeniedException();
            var orders = await store.Rows("SELECT * FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=2 AND Durumu=0", ct, ("@id", input.CuttingOrderId), ("@company", menu.SirketNo));
            var source = orders.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!stockAccess.Unrestricted && !stockAccess.Departments.Contains(LotStore.S(source, "BolumKodu"))) throw new ErpAccessDeniedException();
        }
        // Any lock row for module -1 or 1 whose range covers now blocks the slip with 409.
        if ((await store.Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", menu.SirketNo), ("@date", now))).Count > 0) throw new CardRuleException("Lot kg stok giriş tarihi kilitli dönemdedir.", 409);
        var numberScope = new ErpNumberScope(menu.SirketNo, user.Id, input.Department, 1, type);
        var configured = await ErpNumbering.Read(c, t, numberScope, ct, true);
        // The first standard template with a non-empty preview supplies the number; without one
        // the request fails with 409.
        var template = configured.FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrEmpty(n.Preview)) ?? throw new CardRuleException("Lot kg stok girişi için malzeme fişi numara şablonu tanımlı değil.", 409);
        var number = template.Preview;
        // The number is checked under lock against slips of the same type before it is consumed,
        // so a duplicate fails with 409.
        if ((await store.Rows("SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no", ct, ("@company", menu.SirketNo), ("@type", type), ("@no", number))).Count > 0) throw new CardRuleException("Malzeme fişi numarası kullanılıyor. Numara şablonunu kontrol edin.", 409);
        // The ORDER BY prefers a warehouse with an empty code over ID 1. TOP(1) leaves at most one
        // row, and none gives 409.
        var warehouse = (await store.Rows("SELECT TOP(1) * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND (AmbarKodu='' OR ID=1) ORDER BY CASE WHEN AmbarKodu='' THEN 0 ELSE 1 END", ct, ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new CardRuleException("ERP lot kg girişinin boş ambar/1 varsayılanı bu şirkette doğrulanamadı.", 409);
        // The number is consumed only after every check has passed.
        await ErpNumbering.Consume(c, t, numberScope, "standard", template.Id, number, ct, false);
        var note = LotStore.S(values, "LOTNO") + " No'lu Lot Stok Girişi - " + LotStore.S(values, "ACIKLAMA");
        var header = new Dictionary<string, object?> { ["Turu"] = type, ["No"] = number, ["BelgeNo"] = LotStore.S(values, "LOTNO"), ["Tarih"] = now, ["Vade"] = now, ["SirketKodu"] = menu.SirketNo, ["BolumKodu"] = input.Department, ["AmbarId"] = LotStore.I(warehouse, "ID"), ["CariId"] = 0, ["Durumu"] = 0, ["FaturaId"] = 0, ["Muhasebelesti"] = false, ["Eirsaliye"] = false, ["GizliBelge"] = false, ["Ozelkod"] = "Aktarım", ["Aciklama"] = note, ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["EklemeZamani"] = now, ["EkleyenKullaniciId"] = user.Id, ["EkleyenKullaniciAdiSoyadi"] = name };
        foreach (var column in new[] { "Brut", "Tutar", "Net", "Isk", "Kdv", "EkKdv", "GenelToplam", "DovizGenelToplam", "GenelIsk1", "GenelIskTutar1", "TevfikatTutar", "Masraf", "MiktarNetKg", "MiktarBrutKg", "MiktarHacimDs" }) header[column] = 0m;
        var id = await store.Write("MalzemeFisleri", 0, header, ct);
        var quantity = LotStore.N(values, "ToplamKg"); var pieces = LotStore.N(values, "ParcaAdeti");
        // An empty warehouse code is stored as "0" on the line, and an empty Brm1 falls back to
        // KG.
        var line = new Dictionary<string, object?> { ["BelgeId"] = id, ["IrsaliyeId"] = 0, ["Turu"] = type, ["No"] = number, ["Tarih"] = now, ["SirketKodu"] = menu.SirketNo, ["BolumKodu"] = input.Department, ["AmbarKodu"] = LotStore.S(warehouse, "AmbarKodu") != "" ? LotStore.S(warehouse, "AmbarKodu") : "0", ["MalzemeId"] = LotStore.I(material, "MalzemeId"), ["Miktar"] = quantity, ["AnaMiktari"] = quantity, ["Brm"] = LotStore.S(material, "Brm1") == "" ? "KG" : LotStore.S(material, "Brm1"), ["BrmSira"] = 1, ["BrmCarpani"] = 1m, ["GirisCikisKodu"] = 1, ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["LotId"] = lotId, ["OlcuPiech"] = pieces, ["Aciklama"] = LotStore.S(values, "ACIKLAMA"), ["EklemeZamani"] = now, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = user.Id, ["EkleyenKullaniciAdiSoyadi"] = name, ["SiraNo"] = 1 };
        foreach (var column in new[] { "BrmFiyati", "Brut", "Net", "Kdv", "KdvOran", "GenelTutar", "DovizBirimFiyat", "DovizGenelTutar", "IskTutari", "GenelIsk1", "GenelIskTutar1", "TevfikatTutar", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "MiktarNetKg", "MiktarBrutKg", "MiktarHacimDs" }) line[column] = 0m;
        var detailSchema = await store.Schema("BelgeDetaylari", ct);
        // Quantity and pieces are checked against the BelgeDetaylari column definitions before the
        // line is inserted.
        var checkDetail = SqlDecimalPrecision.Checker(detailSchema);
        checkDetail(quantity, "Miktar"); checkDetail(quantity, "AnaMiktari"); checkDetail(pieces, "OlcuPiech");
        var detail = await store.Write("BelgeDetaylari", 0, line, ct);
        // The existing lot row is overwritten with stock data, with URETIMNO set to the slip id.
        var lotRow = new Dictionary<string, object?> { ["ANAMIKTAR"] = quantity, ["BIRIMMIKTARI"] = quantity, ["CARPAN"] = 1m, ["BARKODBASIM"] = 0, ["BELGENO"] = number, ["BELGETARIHI"] = now, ["CARIHESAP"] = "", ["URETIMSIPARISCARI"] = "", ["CIKANANAMIKTAR"] = 0m, ["DURUM"] = 1, ["FIRMA"] = menu.SirketNo, ["GIRENKULLANICI"] = name, ["GIRENTERMINAL"] = "Web App", ["HACIM"] = 0m, ["KALEMSIRANO"] = 1, ["KAPANDI"] = false, ["MalzemeID"] = LotStore.I(material, "MalzemeId"), ["PERSONELADI"] = name, ["SKTDATE"] = now.AddYears(2), ["TURU"] = 2, ["URETIMNO"] = id, ["URETIMPARTINO"] = "", ["URETIMTARIHI"] = now, ["URUNADI"] = LotStore.S(material, "Adi"), ["URUNKODU"] = LotStore.S(material, "Kodu"), ["SertifikaNo"] = "", ["SertifikaTarihi"] = now, ["ACIKLAMA"] = type == 21 ? "Sayım Fazlası Fişinden Oluşan Lot" : "Üretimden Giriş Fişinden Oluşan Lot" };
        await store.Write("TBL_DEPO_LOTURUNYERI", lotId, lotRow, ct);
        // Modul is 5 with a cutting order and 1 otherwise, and IlgiliFisId is 0 without an order.
        var move = new Dictionary<string, object?> { ["ANAMIKTAR"] = quantity, ["BelgeDetayId"] = detail, ["IlgiliFisId"] = input.CuttingOrderId, ["LOTNO"] = LotStore.S(values, "LOTNO"), ["LOTURUNYERIID"] = lotId, ["TARIH"] = now, ["TUR"] = 1, ["URUNKODU"] = LotStore.S(material, "Kodu"), ["YUKLEMEFISTURU"] = 0, ["YUKLEMEID"] = 0, ["Modul"] = input.CuttingOrderId > 0 ? 5 : 1, ["CariId"] = 0, ["ParcaAdeti"] = pieces, ["ToplamKg"] = 0m, ["EKACIKLAMA"] = number + (type == 21 ? " Numaralı Sayım Fazlası Fişi (Depo Girişi)" : " Numaralı Üretimden Giriş Fişi"), ["EkleyenKullanici"] = name, ["EkleyenTerminal"] = "Web App" };
        var moveSchema = await store.Schema("TBL_DEPO_LOTHAREKET", ct);
        var checkMove = SqlDecimalPrecision.Checker(moveSchema); checkMove(quantity, "ANAMIKTAR"); checkMove(pieces, "ParcaAdeti");
        var moveId = await store.Write("TBL_DEPO_LOTHAREKET", 0, move, ct);
        // The detail and the movement reference each other, so the detail is inserted first, the
        // movement second, and the detail is then updated with the movement id.
        await store.Write("BelgeDetaylari", detail, new Dictionary<string, object?> { ["LotHareketId"] = moveId, ["LotYeniOlustu"] = true }, ct);
        // This entry is keyed by the slip id, not the lot id.
        await Log(c, t, id, "Lot kg stok giriş fişi ekledi", true, false, ct);
        return id;
    }
    /// <summary>
    /// "delete" needs Cikar, an existing id needs Duzenle and a new one needs Ekle. No version is
    /// compared; the old movement is loaded before saving only as the log's before snapshot, with
    /// no columns removed.
    /// </summary>
    internal async Task<object> Movement(LotMovementSave input, CancellationToken ct)
    { var access = await Authorize("movements", input.Action == "delete" ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct); DemandScope(input.Scope); LotSourceRules.Verify();
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); using var tx = await cnn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
      var store = Store(cnn, (SqlTransaction)tx, access);
      var old = input.Id > 0 ? await store.Movement(input.Id, ct) : null; var id = await store.SaveMovement(input, menu.AktifKullanici.DisplayName, ct);
      await Log(cnn, (SqlTransaction)tx, id, "Lot hareketi · " + input.Action, input.Id == 0, input.Action == "delete", ct, old); LotSourceRules.Verify(); await tx.CommitAsync(ct);
      return new { id }; }
    /// <summary>
    /// Besides Cikar, deletion needs admin rights and explicit confirmation, all checked before any
    /// connection opens.
    /// </summary>
    internal async Task<object> Delete(string kind, int id, LotRecordAction input, CancellationToken ct)
    { var access = await Authorize(kind, "Cikar", ct); DemandScope(input.Scope);
      if (!menu.AktifKullanici.Admin) throw new ErpAccessDeniedException(); if (!input.Confirmed) throw new ArgumentException("Lot silme onayı gerekir.");
      LotSourceRules.Verify(); using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); using var tx = await cnn.BeginTransactionAsync(
        IsolationLevel.Serializable, ct);
      var store = Store(cnn, (SqlTransaction)tx, access);
      var old = await store.Card(id, ct); DemandCardKind(kind, old);
      // The version shown in the delete preview must still match.
      if (CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Lot kartı değişmiş. Silme önizlemesini yenileyin.", 409);
      // Checks references to this lot id in columns named LotId, LOTURUNYERIID and
      // URETILENLOTURUNYERIID before deleting. The predicate identifies
      // dbo.TBL_DEPO_LOTURUNYERI.ID.
      await SqlRecordReferenceGuard.DemandNone(cnn, (SqlTransaction)tx, settings.CommandTimeoutSeconds, "TBL_DEPO_LOTURUNYERI", "ID", id, ["LotId", "LOTURUNYERIID", "URETILENLOTURUNYERIID"], (s, table, f) => s == "dbo" && table == "TBL_DEPO_LOTURUNYERI" && f == "ID", ct);
      await store.Rows("DELETE dbo.TBL_DEPO_LOTURUNYERI WHERE ID=@id", ct, ("@id", id), ("@company", menu.SirketNo));
      await Log(cnn, (SqlTransaction)tx, id, "Lot kartı sildi", false, true, ct, Public(old)); LotSourceRules.Verify(); await tx.CommitAsync(ct); return new { id }; }
    internal async Task<object> FileSave(string kind, int id, string slot, LotFileSave input, CancellationToken ct)
    { var access = await Authorize(kind, "Duzenle", ct); DemandScope(input.Scope);
      if (slot is not ("image" or "document") || input.Action is not ("upload" or "clear")) throw new ArgumentException("Lot dosya işlemi geçersiz.");
      LotSourceRules.Verify();
      // Files are decoded before a connection opens, images under the "main" rules and documents
      // under "documents"; clear yields null.
      var bytes = input.Action == "upload" ? MaterialFileRules.Decode(slot == "image" ? "main" : "documents", input.Base64, input.Name) : null;
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct); using var tx = await cnn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
      var store = Store(cnn, (SqlTransaction)tx, access); var old = await store.Card(id, ct); DemandCardKind(kind, old);
      if (CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Lot dosyası veya kartı değişmiş. Yeniden açın.", 409);
      // A document also stores its file name and MIME type, and clear empties all three together.
      var values = slot == "image" ? new Dictionary<string, object?> { ["Resim"] = bytes } : new Dictionary<string, object?> { ["Dokuman"] = bytes, ["DosyaAdi"] = bytes == null ? null : MaterialFileRules.FileName(input.Name), ["DosyaTuru"] = bytes == null ? null : MaterialFileRules.StoredMime(input.Name) };
      await store.Write("TBL_DEPO_LOTURUNYERI", id, values, ct); await Log(cnn, (SqlTransaction)tx, id, "Lot " + slot + " · " + input.Action, false, false, ct);
      LotSourceRules.Verify(); await tx.CommitAsync(ct); return new { id }; }
    internal async Task<(byte[] Content, string ContentType, string Name)> File(string kind, int id, string slot, CancellationToken ct)
    { var access = await Authorize(kind, "Oku", ct); if (Demo) throw new ArgumentException("Örnek ortamda lot dosyası bulunmuyor.");
      if (slot is not ("image" or "document")) throw new ArgumentException("Lot dosya alanı geçersiz.");
      using var cnn = menu.SirketBaglantisiOlustur(); await cnn.OpenAsync(ct);
      var row = await Store(cnn, null, access).Card(id, ct); DemandCardKind(kind, row);
      var bytes = row.GetValueOrDefault(slot == "image" ? "Resim" : "Dokuman") as byte[] ?? throw new CardRuleException("Lot dosyası bulunamadı.", 404);
      // Image types come from ImageMime. A document counts as PDF only when its bytes start with
      // the "%PDF-" signature, and anything else is application/octet-stream. Documents keep their
      // stored name, while images use "lot-image".
      return (bytes, slot == "image" ? MaterialFileRules.ImageMime(bytes) ?? "application/octet-stream" : bytes.AsSpan().StartsWith("%PDF-"u8) ? "application/pdf" : "application/octet-stream", slot == "image" ? "lot-image" : LotStore.S(row, "DosyaAdi")); }
}
