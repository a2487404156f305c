/*
 * Serves the list, open, customer lookup, save, command and document endpoints for foreign-trade
 * vouchers, with one class covering both export and import through the imports flag. Every entry
 * point first calls Demand, which checks company access, read permission and the requested
 * permission for the program code; write calls also compare the client's scope token with the
 * current one. In demo mode, reads return empty data and any non-read permission is refused. Data
 * access goes through a ForeignTradeVoucherStore built on a freshly opened company connection for
 * each call.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Dış ticaret sevk-irsaliye fişi servisi; ihracat (imports=false) ve ithalat (imports=true) fişleri için
// ortak olan liste/aç/kaydet/sil sözleşmesini uygular.
internal class ForeignTradeVoucherService
{
    protected readonly FormMenu menu;
    protected readonly ErpIdentityService identities;
    protected readonly ErpDatabaseSettings settings;
    private readonly IConfiguration configuration;
    protected readonly IWebHostEnvironment environment;
    /// <summary>
    /// Chooses import or export behaviour: it sets the program code, the scope suffix, the store
    /// mode and where the list columns come from.
    /// </summary>
    private readonly bool imports;

    protected ForeignTradeVoucherService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration configuration,
        IWebHostEnvironment environment,
        bool imports = false)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.configuration = configuration;
        this.environment = environment;
        this.imports = imports;
    }

    /// <summary>
    /// True when the ERP database is not configured or the Platform:ForceDemo setting is true.
    /// </summary>
    protected bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// For example, user 5 in company 3 on the import screen gets "5:3:import-vouchers". Clients
    /// send it back on writes so a changed user or company can be detected.
    /// </summary>
    protected string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{(imports ? "import" : "export")}-vouchers";
    /// <summary>
    /// Program code passed to every permission and customer-restriction check.
    /// </summary>
    protected string Program => imports ? "22-2-2" : "22-2-1";

    /// <summary>
    /// A new store is built for each opened connection. It is virtual so a subclass can supply a
    /// different store.
    /// </summary>
    protected virtual ForeignTradeVoucherStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, imports);

    protected async Task<ErpIdentity> Demand(string permission, CancellationToken ct, string? scope = null, bool checkScope = false)
    {
        // In demo mode a read returns a null user, so callers must tolerate null. Every other
        // permission throws here, which makes all writes unreachable in demo.
        if (Demo) return permission == "Oku" ? null! : throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // Both "Oku" and the requested permission are required, so an edit right without a read
        // right is still denied.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, Program)
            || !await identities.CustomerPermission(user, permission, ct, Program)) throw new ErpAccessDeniedException();
        // When checkScope is set, a missing scope never matches and also yields the 409 response.
        if ((checkScope || scope is not null) && scope != Scope)
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        return user;
    }

    internal async Task<object> List(CancellationToken ct)
    {
        // The user is null in demo mode, which is why the permissions block below reads it with a
        // null-conditional.
        var user = await Demand("Oku", ct);
        var items = new List<Dictionary<string, object?>>(); var delivery = new List<Dictionary<string, object?>>();
        if (!Demo)
        {
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            items = await Store(c).List(ct);
            delivery = await SqlRowReader.Read(c, null, "SELECT Id id,Kodu code,Aciklama name FROM dbo.DisTicaretTeslimSekli ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        }
        // The version is computed while HtmlYazi is still present, so it counts toward the
        // version. Status and total fields are left out, so changes to them do not alter the
        // version.
        foreach (var item in items) item["version"] = CardRecordValues.Version(item.Where(p => !new[] { "Durumu", "MasrafToplami", "FaturaNo", "YansitmaDurumu", "EkHizmetlerToplami" }.Contains(p.Key)).ToDictionary());
        // HtmlYazi is stripped from the list payload only after versioning.
        foreach (var item in items) item.Remove("HtmlYazi");
        // Import columns come from the "columns" property of the catalog's imports mode. Export
        // columns are read from a JSON file under the content root.
        var columns = imports ? (await ForeignTradeCatalog.Mode(environment, "imports", ct)).GetProperty("columns")
            : JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath, "Configuration/export-voucher-columns.json"), ct));
        // For imports the whole mode object is loaded again and returned; for export it is null.
        object? mode = imports ? await ForeignTradeCatalog.Mode(environment, "imports", ct) : null;
        var transport = new List<Dictionary<string, object?>>();
        // Transport types are fetched only for imports outside demo, on a second connection.
        if (imports && !Demo)
        {
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            transport = await SqlRowReader.Read(c, null, "SELECT Id id,Kodu code,Aciklama name FROM dbo.DisTicaretTasimaTipi ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        }
        // In demo mode add, edit and delete are all false, and admin is false because the user is
        // null.
        return new { items, delivery, transport, columns, mode, scope = Demo ? "demo" : Scope, demo = Demo,
            permissions = new { add = !Demo && await identities.CustomerPermission(user, "Ekle", ct, Program), edit = !Demo && await identities.CustomerPermission(user, "Duzenle", ct, Program), delete = !Demo && await identities.CustomerPermission(user, "Cikar", ct, Program), admin = user?.Admin == true } };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // An id of 0 means a new voucher, so it needs "Ekle" instead of "Oku".
        var user = await Demand(id == 0 ? "Ekle" : "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        // A new voucher starts with today's dates, a due date (TerminTarihi) two days ahead, and
        // Kapandi false.
        var header = id == 0 ? new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["TerminTarihi"] = DateTime.Now.AddDays(2), ["IstenilenTeslimTarihi"] = DateTime.Now, ["Kapandi"] = false } : await store.Header(id, null, ct);
        // A new voucher has an empty version; an existing one is versioned over the header as
        // read.
        var version = id == 0 ? "" : CardRecordValues.Version(header);
        var lines = id == 0 ? new List<Dictionary<string, object?>>() : await store.OrderLines(header, null, ct);
        // Mode totals are applied to imports always, and to exports only when there are lines.
        if (lines.Count > 0 || imports) store.ApplyModeTotals(header, lines);
        var refs = new Dictionary<string, object?>();
        // Each reference list is read with the @company parameter, including the delivery and
        // transport queries that do not use it. Payments use Aciklama as their id.
        foreach (var (key, sql) in new[] { ("salespersons", "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu"), ("vehicles", "SELECT Id id,Plaka code,Adi name,Metrekup,Agirlik FROM dbo.Araclar WHERE SirketKodu=@company ORDER BY Plaka"), ("delivery", "SELECT Id id,Kodu code,Aciklama name FROM dbo.DisTicaretTeslimSekli ORDER BY Id"), ("transport", "SELECT Id id,Kodu code,Aciklama name FROM dbo.DisTicaretTasimaTipi ORDER BY Id"), ("payments", "SELECT Aciklama id,OdemeKodu code,Aciklama name FROM dbo.OdemeTipleri WHERE SirketKodu=@company ORDER BY ID"), ("banks", "SELECT ID id,HesapAdi name,HesapNo,Iban,SubeKodu,Sube FROM dbo.BankaHesaplari WHERE SirketKodu=@company ORDER BY ID") })
            refs[key] = await SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // Expense type 9 ("extras") is loaded only for existing import vouchers; type 4 is loaded
        // for any existing voucher.
        var extras = imports && id > 0 ? await store.Expenses(id, ct, 9) : new List<Dictionary<string, object?>>();
        var expenses = id == 0 ? new List<Dictionary<string, object?>>() : await store.Expenses(id, ct, 4);
        var documents = id == 0 ? new List<Dictionary<string, object?>>() : await store.Documents(id, ct);
        await using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // Single throws unless exactly one company row matches the active company id.
        var settingsRow = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // Only a stored boolean true enables the flag; null or DBNull counts as false.
        // The load is measured against the vehicle chosen on the header; with none the capacity is 0.
        var vehicle = ((List<Dictionary<string, object?>>)refs["vehicles"]!).FirstOrDefault(v => Equals(v["id"], header.GetValueOrDefault("AracId")));
        var load = ExportVouchers.Load(lines, settingsRow.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true, Convert.ToDecimal(vehicle?.GetValueOrDefault("Metrekup") ?? 0m), Convert.ToDecimal(vehicle?.GetValueOrDefault("Agirlik") ?? 0m));
        // The save flag reflects "Ekle" for a new voucher and "Duzenle" for an existing one.
        return new { id, header, version, sales = ForeignTradeStore.Snapshot(lines), fields = ExportVouchers.Fields, refs, lines, expenses, extras, documents, load, scope = Scope, save = await identities.CustomerPermission(user, id == 0 ? "Ekle" : "Duzenle", ct, Program) };
    }

    internal async Task<object> Customers(string? search, CancellationToken ct)
    {
        var user = await Demand("Oku", ct);
        if (Demo) return new { items = Array.Empty<object>() };
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The customer restriction is based on the user's program permissions and limits which
        // customers the lookup returns.
        var restriction = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        var items = await CustomerLookupReader.Read(c, menu.SirketNo, restriction, search ?? "", settings.CommandTimeoutSeconds, ct, true, true, false);
        return new { items };
    }

    internal async Task<object> Save(ExportVoucherWrite input, CancellationToken ct)
    {
        // Save always requires the scope token, so a stale screen gets 409 before the connection
        // is opened.
        var user = await Demand(input.Id == 0 ? "Ekle" : "Duzenle", ct, input.Scope, true);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var restriction = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        // The store runs this check on the record. A restricted user is refused when a non-empty
        // department code or authorization code is not in the allowed sets, or when the record's
        // Turu is a hidden type; empty codes pass.
        var id = await Store(c).Save(input, user.Id, user.DisplayName, ct, r =>
        {
            if (!restriction.Unrestricted && (ForeignTradeVoucherStore.S(r, "BolumKodu") != "" && !restriction.Departments.Contains(ForeignTradeVoucherStore.S(r, "BolumKodu")) || ForeignTradeVoucherStore.S(r, "YetkiKodu") != "" && !restriction.Codes.Contains(ForeignTradeVoucherStore.S(r, "YetkiKodu")) || restriction.HiddenTypes.Contains((short)ForeignTradeVoucherStore.N(r, "Turu"))))
                throw new ErpAccessDeniedException();
        });
        // reloaded tells the client to fetch the voucher again instead of trusting its local copy.
        return new { id, reloaded = true };
    }

    internal async Task<object> Command(int id, string action, ExportVoucherCommand input, CancellationToken ct)
    {
        // Delete needs "Cikar" and any other action needs "Duzenle". The client's version is
        // passed to the store with the action.
        var user = await Demand(action == "delete" ? "Cikar" : "Duzenle", ct, input.Scope, true);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Command(id, action, input.Version, user.Id, user.DisplayName, user.Admin, ct);
        return new { ok = true };
    }

    internal async Task<IResult> Download(int id, int documentId, bool rtf, CancellationToken ct)
    {
        await Demand("Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var file = await Store(c).Document(id, documentId, rtf, ct);
        // A missing document gives 404. RTF output is labelled application/rtf and anything else
        // is sent as a generic binary.
        return file is null ? Results.NotFound() : Results.File(file.Bytes, rtf ? "application/rtf" : "application/octet-stream", file.Name);
    }

    internal async Task<object> Upload(int id, HttpRequest request, CancellationToken ct)
    {
        // The form is read before Demand because the scope token travels inside the form.
        var form = await request.ReadFormAsync(ct);
        var user = await Demand("Duzenle", ct, form["scope"], true);
        // A request without a "file" part is rejected with an ArgumentException.
        var file = form.Files.GetFile("file") ?? throw new ArgumentException("Dosya seçin.");
        // The whole upload is buffered in memory before the store call.
        using var mem = new MemoryStream(); await file.CopyToAsync(mem, ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Path.GetFileName keeps only the file name part of the client-supplied name.
        await Store(c).UploadDocument(id, form["version"]!, new(Path.GetFileName(file.FileName), form["type"]!, form["description"]!, mem.ToArray()), user.Id, user.DisplayName, ct);
        return new { ok = true };
    }

    internal async Task<object> DeleteDocument(int id, int documentId, ExportVoucherCommand input, CancellationToken ct)
    {
        var user = await Demand("Duzenle", ct, input.Scope, true);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Both the voucher version and the document's own version are passed to the store.
        await Store(c).DeleteDocument(id, documentId, input.Version, user.Id, user.DisplayName, ct, input.DocumentVersion);
        return new { deleted = true };
    }
}
