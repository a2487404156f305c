/*
 * Serves the personnel workspace screens, each identified by a program code: listing, opening,
 * saving and deleting records, plus standard-record seeding, lookups, leave approval, daily
 * transfers, payroll constant defaults and attachments. Each entry method calls Demand before it
 * opens a company connection; Demand checks configuration, company access and menu permissions and
 * returns the catalog mode. Most writes also compare the client's scope token against the current
 * user and company. Each connection gets a fresh PersonnelWorkspaceStore from Store, and program
 * 7-1-12 has its mode trimmed to the columns that exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class PersonnelWorkspaceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, PersonnelWorkspaceCatalog catalog)
{
  /// <summary>
  /// Needs read access on 7-2-11. Besides the snapshot version and items, it returns the scope so a
  /// later CalculateAnnual call can echo it back.
  /// </summary>
  internal async Task<object> AnnualPreview(int year, CancellationToken ct)
  {
    await Demand("7-2-11", "Oku", ct);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    var snapshot = await Store(c).AnnualPreview(year, null, ct);
    return new { scope = Scope, version = snapshot.Version, items = snapshot.Items };
  }
  /// <summary>
  /// Ekle and Duzenle are demanded separately, and each Demand also requires Oku. A scope mismatch
  /// means the user or company changed after the preview was loaded.
  /// </summary>
  internal async Task<object> CalculateAnnual(PersonnelAnnualLeaveCommand input, CancellationToken ct)
  {
    await Demand("7-2-11", "Ekle", ct);
    await Demand("7-2-11", "Duzenle", ct);
    CheckScope(input.Scope);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    var result = await Store(c).CalculateAnnual(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    return new { count = result };
  }
  /// <summary>
  /// For user 5 in company 3 this gives "5:3:personnel-workspace"; CheckScope and TransferDay
  /// compare the client's copy against it exactly.
  /// </summary>
  private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:personnel-workspace";
  private async Task<bool> Permission(string program, string action, CancellationToken ct)
    => await identities.CustomerPermission(menu.AktifKullanici, action, ct, program);
  /// <summary>
  /// The mode is read from the catalog first, but it is only returned once every check passes.
  /// Setting Platform:ForceDemo to true, or leaving the database unconfigured, denies every call. A
  /// request always needs Oku plus the given action, so asking for Oku checks the same permission
  /// twice.
  /// </summary>
  private async Task<PersonnelWorkspaceMode> Demand(string program, string action, CancellationToken ct)
  {
    var mode = catalog.Mode(program);
    if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
    await menu.YukleAsync(ct);
    var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
    if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
      || !await Permission(program, "Oku", ct)
      || !await Permission(program, action, ct))
      throw new ErpAccessDeniedException();
    return mode;
  }
  /// <summary>
  /// Only program 7-1-12 is adjusted. Its table schema is read live, and a missing required column
  /// raises a rule error. Otherwise form fields and list columns are filtered, ignoring case, to
  /// columns that exist; a field with no matching column disappears from both.
  /// </summary>
  private async Task<PersonnelWorkspaceMode> AvailableMode(PersonnelWorkspaceMode mode, SqlConnection connection, CancellationToken ct)
  {
    if (mode.Program != "7-1-12") return mode;
    var columns = await SqlRecordSchema.Read(connection, null, mode.Table, settings.CommandTimeoutSeconds, ct);
    // Column names become a case-insensitive set, so "kodu" in the schema satisfies "Kodu".
    var keys = columns.Select(c => Convert.ToString(c["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
    foreach (var required in new[] { "Id", "SirketKodu", "Kodu", "KalemAdi", "Aktif" })
      if (!keys.Contains(required))
        throw new CardRuleException("Ek kazanç tablosunda zorunlu alan bulunamadı: " + required);
    return mode with
    {
      Fields = mode.Fields.Where(f => keys.Contains(f.Key)).ToArray(),
      Columns = mode.Columns.Where(c => keys.Contains(c.GetProperty("field").GetString()!)).ToArray()
    };
  }
  /// <summary>
  /// The department falls back from the menu's BolumNo to the user's default department code, then
  /// to an empty string.
  /// </summary>
  private PersonnelWorkspaceStore Store(SqlConnection connection)
    => new(connection, menu.SirketNo, settings.CommandTimeoutSeconds, menu.BolumNo ?? menu.AktifKullanici?.DefaultDepartmentCode ?? "");
  private void CheckScope(string scope)
  {
    if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");
  }
  /// <summary>
  /// Maps a lookup field to its table, id column, code expression and label expression. These
  /// strings are interpolated into SQL, so only the three listed fields produce text; any other
  /// field throws.
  /// </summary>
  private static (string Table, string Id, string Code, string Label) LookupDefinition(string field) => field switch
  {
    "PersonelId" => ("Personel", "PersonelId", "Kodu", "CONCAT(Adi,N' ',Soyad)"),
    "IsyeriId" => ("PersonelIsYerleri", "IsyeriId", "CONVERT(nvarchar(20),IsyeriId)", "KisaAd"),
    "BolumId" => ("PersonelDepertman", "ID", "Kodu", "Adi"),
    _ => throw new ArgumentException("Seçim alanı geçersiz.")
  };
  /// <summary>
  /// A mode with an empty Table has its own listing endpoint and is rejected here.
  /// </summary>
  internal async Task<object> List(string program, int? year, int? month, CancellationToken ct)
  {
    var mode = await Demand(program, "Oku", ct);
    if (mode.Table.Length == 0) throw new ArgumentException("Bu ekranın özel listeleme yolunu kullanın.");
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct); mode = await AvailableMode(mode, c, ct);
    var rows = await Store(c).List(mode, year, month, ct);
    // Any row containing a SaatUyarisi key, whatever its value, triggers the shared warning.
    var warning = rows.Any(r => r.ContainsKey("SaatUyarisi")) ? "Bazı vardiyaların eski saat biçimi geçersiz. Saatler korunur; ilgili vardiyayı açarak düzeltebilirsiniz." : null;
    return new
    {
      menu = new { mode.Program, mode.Title, mode.Form, mode.ReferenceOnly, mode.Fields, mode.Columns },
      items = rows,
      warning,
      annual = program == "7-2-4"
        ? PersonnelWorkspaceRules.AnnualLeave(rows, year ?? DateTime.Today.Year) : null,
      scope = Scope,
      permissions = new
      {
        canAdd = program == "7-2-11"
          && await Permission(program, "Ekle", ct)
          && await Permission(program, "Duzenle", ct),
        canUpdate = !mode.ReferenceOnly && await Permission(program, "Ekle", ct),
        canSaveRow = !mode.ReferenceOnly && await Permission(program, "Duzenle", ct),
        canDelete = !mode.ReferenceOnly && program != "7-1-3" && await Permission(program, "Cikar", ct),
        canStandards = (mode.Standards.Length != 0 || program == "7-1-15" && await Permission(program, "Duzenle", ct) && await Permission(program, "Cikar", ct)) && await Permission(program, "Ekle", ct)
      }
    };
  }
  /// <summary>
  /// Id 0 opens a blank record and needs Ekle; a positive id loads an existing row and needs Oku.
  /// </summary>
  internal async Task<object> Open(string program, int id, CancellationToken ct)
  {
    if (id < 0) throw new ArgumentException("Kayıt kimliği geçersiz.");
    var mode = await Demand(program, id == 0 ? "Ekle" : "Oku", ct);
    if (mode.Table.Length == 0) throw new ArgumentException("Bu ekranın özel kayıt yolunu kullanın.");
    if (mode.ReferenceOnly) throw new ArgumentException("Bu ekran kaynak ERP gibi standart kayıt komutuyla yönetilir.");
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct); mode = await AvailableMode(mode, c, ct);
    var row = id == 0 ? new Dictionary<string, object?>() : await Store(c).Row(mode, id, null, ct);
    // A new record is seeded with defaults. Aktif, Tarih, Yil and Ay are set only when the trimmed
    // form contains them; the program-specific values are set regardless.
    if (id == 0)
    {
      if (mode.Fields.Any(f => f.Key == "Aktif")) row["Aktif"] = true;
      if (mode.Fields.Any(f => f.Key == "Tarih")) row["Tarih"] = DateTime.Today;
      if (mode.Fields.Any(f => f.Key == "Yil")) row["Yil"] = DateTime.Today.Year;
      if (mode.Fields.Any(f => f.Key == "Ay")) row["Ay"] = DateTime.Today.Month;
      if (program == "7-1-5") { row["BaslangicSaat"] = "08:00"; row["BitisSaat"] = "17:00"; }
      if (program == "7-1-10") { row["PrimOrani"] = 1m; row["GunlukCalismaSaati"] = 0m; row["Yil2008OncesiTesvik"] = false; }
      if (program == "7-2-4")
      {
        row["BaslangicTarihi"] = DateTime.Today;
        row["BitisTarihi"] = DateTime.Today;
        row["TalepTarihi"] = DateTime.Now;
        row["IzinDurumu"] = "Bekliyor";
        row["Gun"] = 1m;
        row["Raporlu"] = false;
        row["YillikIzin"] = false;
      }
      if (program == "7-1-12") foreach (var key in new[] { "BordrodaGoster", "SifirPuantajGoster", "SSK", "Gelir", "Damga" }) row[key] = true;
      if (program == "7-1-12") { row["Degeri"] = 1m; row["IsyeriId"] = 0; row["BolumId"] = 0; }
      if (program == "7-1-11") { row["Damga"] = false; row["IsyeriId"] = 0; row["BolumId"] = 0; }
    }
    // The child list only exists for programs that PersonnelWorkspaceChild defines; for a new
    // record it is still queried, with id 0.
    var child = PersonnelWorkspaceChild.For(program);
    var children = child is null ? null : await Store(c).Children(mode, id, null, ct);
    var labels = new Dictionary<string, string>();
    // For each lookup id greater than zero, the label "code · name" is read within the current
    // company. If no row matches, no label is added and the client shows the raw id.
    foreach (var field in new[] { "PersonelId", "IsyeriId", "BolumId" })
      if (row.TryGetValue(field, out var value) && Convert.ToInt32(value) > 0)
      {
        var definition = LookupDefinition(field);
        var found = await SqlRowReader.Read(c, null, $"SELECT {definition.Code} code,{definition.Label} name FROM dbo.[{definition.Table}] WHERE [{definition.Id}]=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", value), ("@company", menu.SirketNo));
        var item = found.SingleOrDefault();
        if (item is not null) labels[field] = Convert.ToString(item["code"]) + " · " + Convert.ToString(item["name"]);
      }
    // Only existing 7-1-3 records are checked against closed periods; a locked period makes the
    // form read-only even for users who hold Duzenle.
    var periodLocked = id > 0 && program == "7-1-3" && await Store(c).IsClosedPeriod(row, null, ct);
    // New records carry an empty version. Existing ones carry a version derived from the row,
    // which the store can use on save to detect concurrent edits.
    return new { id, scope = Scope, version = id == 0 ? "" : CardRecordValues.Version(row), values = CardRecordValues.Text(row), labels, form = mode.Fields, child = child is null ? null : new { child.Title, child.Fields, version = PersonnelWorkspaceStore.ChildrenVersion(children), items = children!.Select(CardRecordValues.Text) }, periodLocked, readOnly = id > 0 && (!await Permission(program, "Duzenle", ct) || periodLocked) };
  }
  internal async Task<object> Save(string program, PersonnelWorkspaceSave input, CancellationToken ct)
  {
    // Values must be present; Id 0 means insert (Ekle) and a positive Id means update (Duzenle).
    if (input.Id < 0 || input.Values == null) throw new ArgumentException("Kayıt geçersiz.");
    var mode = await Demand(program, input.Id == 0 ? "Ekle" : "Duzenle", ct);
    CheckScope(input.Scope);
    if (mode.Table.Length == 0) throw new ArgumentException("Bu ekranın özel kayıt yolunu kullanın.");
    // Both child lists must be non-null with no null rows. A child row whose Id is missing, not
    // numeric or 0 counts as new and needs Ekle; any deleted id needs Cikar.
    if (input.Children is not null)
    {
      if (input.Children.Items is null || input.Children.DeletedIds is null) throw new ArgumentException("Alt liste geçersiz.");
      if (input.Children.Items.Any(r => r is null)) throw new ArgumentException("Alt liste geçersiz.");
      if (input.Children.Items.Any(r => !int.TryParse(r.GetValueOrDefault("Id"), out var k) || k == 0)) await Demand(program, "Ekle", ct);
      if (input.Children.DeletedIds.Length != 0) await Demand(program, "Cikar", ct);
    }
    // ReferenceOnly is checked after the permission checks, so a user without rights is denied for
    // that reason first.
    if (mode.ReferenceOnly) throw new ErpAccessDeniedException();
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct); mode = await AvailableMode(mode, c, ct);
    // Returns the id reported by the store, which for an insert is the new record's id.
    return new { id = await Store(c).Save(mode, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct) };
  }
  internal async Task<object> Delete(string program, PersonnelWorkspaceCommand input, CancellationToken ct)
  {
    // 7-1-3 records, reference-only modes and table-less modes cannot be deleted here, matching
    // canDelete in List.
    if (input.Id <= 0) throw new ArgumentException("Bir kayıt seçin.");
    var mode = await Demand(program, "Cikar", ct);
    CheckScope(input.Scope);
    if (mode.ReferenceOnly || program == "7-1-3" || mode.Table.Length == 0) throw new ErpAccessDeniedException();
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    await Store(c).Delete(mode, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    return new { ok = true };
  }
  internal async Task<object> Standards(string program, string scope, int? year, CancellationToken ct)
  {
    // Holiday program 7-1-15 has no mode standards; it seeds from catalog.Holidays for a required
    // year and needs Duzenle and Cikar as well.
    var mode = await Demand(program, "Ekle", ct);
    CheckScope(scope);
    if (mode.Standards.Length == 0 && program != "7-1-15") throw new ArgumentException("Bu ekran için standart ekleme tanımlı değil.");
    if (program == "7-1-15")
    {
      await Demand(program, "Duzenle", ct); await Demand(program, "Cikar", ct);
      if (year is null) throw new ArgumentException("Tatil yılı seçin.");
    }
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    if (program == "7-1-15")
      return await Store(c).HolidayStandards(catalog.Holidays, year!.Value, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    return new { count = await Store(c).Standards(mode, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct) };
  }
  /// <summary>
  /// The field must belong to the program's form. PersonelId also needs Oku on personnel program
  /// 7-1-1, because it exposes personnel names.
  /// </summary>
  internal async Task<object> Lookup(string program, string field, string search, CancellationToken ct)
  {
    var mode = await Demand(program, "Oku", ct);
    if (!mode.Fields.Any(f => f.Key == field)) throw new ArgumentException("Seçim alanı geçersiz.");
    if (field == "PersonelId" && !await Permission("7-1-1", "Oku", ct)) throw new ErpAccessDeniedException();
    var definition = LookupDefinition(field);
    var (table, id, code, label) = definition;
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    // The search text is escaped with "~" so that its wildcard characters match literally: "5%_a"
    // becomes the pattern "%5~%~_a%". An empty search matches every row, and at most 100 rows come
    // back, ordered by code then id.
    var rows = await SqlRowReader.Read(c, null, $"SELECT TOP(100) [{id}] id,{code} code,{label} name FROM dbo.[{table}] WHERE SirketKodu=@company AND (@search=N'' OR CONCAT({code},N' ',{label}) LIKE @pattern ESCAPE N'~') ORDER BY {code},[{id}]", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@search", search ?? ""), ("@pattern", "%" + (search ?? "").Replace("~", "~~").Replace("%", "~%").Replace("_", "~_").Replace("[", "~[") + "%"));
    return new { items = rows };
  }
  internal async Task<object> Approve(string program, PersonnelLeaveApproval input, CancellationToken ct)
  {
    // Approval only exists for leave program 7-2-4 and needs Duzenle.
    if (program != "7-2-4") throw new ArgumentException("İzin menüsü geçersiz.");
    var mode = await Demand(program, "Duzenle", ct); CheckScope(input.Scope);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    await Store(c).Approve(mode, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    return new { ok = true };
  }
  internal async Task<object> Daily(DateOnly date, CancellationToken ct, string program="7-4-3")
  {
    if (program is not ("7-4-3" or "7-2-10")) throw new ArgumentException("Günlük menüsü geçersiz.");
    // Years before 1753 are rejected because SQL Server's datetime type cannot store them;
    // DateOnly.MaxValue is also refused.
    if (date.Year < 1753 || date == DateOnly.MaxValue) throw new ArgumentException("Günlük giriş/çıkış tarihi geçersiz.");
    await Demand(program,"Oku",ct);
    await using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
    // canTransfer requires the same Ekle and Duzenle pair that TransferDay demands.
    return new { view=await Store(c).Daily(date,ct), scope=Scope,
      canTransfer=await Permission(program,"Ekle",ct)&&await Permission(program,"Duzenle",ct) };
  }
  internal async Task<object> TransferDay(PersonnelDailyTransfer input, CancellationToken ct)
  {
    if (input.Program is not ("7-4-3" or "7-2-10")) throw new ArgumentException("Günlük menüsü geçersiz.");
    if (input.Date.Year < 1753 || input.Date == DateOnly.MaxValue) throw new ArgumentException("Günlük giriş/çıkış tarihi geçersiz.");
    await Demand(input.Program,"Ekle",ct);await Demand(input.Program,"Duzenle",ct);
    // Performs the same scope comparison as CheckScope.
    if (input.Scope!=Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın."); await using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
    return new { count=await Store(c).TransferDay(input,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct) };
  }
  internal async Task<object> ConstantDefaults(int year, CancellationToken ct)
  {
    var mode = await Demand("7-1-3", "Oku", ct);
    // Catalog defaults keyed by the year's text take priority. Otherwise the company's latest
    // payroll constants row, by Yil, Ay and ID descending, is copied.
    if (mode.YearlyDefaults?.TryGetValue(year.ToString(), out var standard) == true)
      return new { values = standard, source = year + " ERP standart değerleri" };
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    var rows = await SqlRowReader.Read(c, null, "SELECT TOP(1) * FROM dbo.PersonelBordroSabitleri WHERE SirketKodu=@company ORDER BY Yil DESC,Ay DESC,ID DESC", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
    if (rows.Count == 0) throw new CardRuleException("Bu yıl için standart değer ve şirkette örnek alınabilecek dönem bulunamadı. Değerleri manuel düzenleyin.");
    // Yil and Ay are excluded so that copied values never overwrite the period chosen in the form;
    // other columns are limited to form fields.
    var allowed = mode.Fields.Select(f => f.Key).Except(new[] { "Yil", "Ay" }).ToHashSet();
    // The source text puts the month first, as "Ay/Yil şirket sabitleri".
    return new { values = CardRecordValues.Text(rows[0]).Where(p => allowed.Contains(p.Key)).ToDictionary(), source = rows[0]["Ay"] + "/" + rows[0]["Yil"] + " şirket sabitleri" };
  }
  internal async Task<IResult> LeaveAttachment(int id, bool image, CancellationToken ct)
  {
    var mode = await Demand("7-2-4", "Oku", ct);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    var row = await Store(c).Row(mode, id, null, ct);
  // The image flag chooses between the IlgiliResim and IlgiliBelge columns; a missing or empty
  // value is reported as 404.
  var content = row.GetValueOrDefault(image ? "IlgiliResim" : "IlgiliBelge") as byte[];
  if (content is null || content.Length == 0) throw new CardRuleException("İzin kaydında ilgili dosya bulunmuyor.", 404);
  // The file extension comes from comparing the leading bytes with the signatures listed, falling
  // back to "bin". The content type stays application/octet-stream in every case.
  var type = content.AsSpan().StartsWith(new byte[] { 0x25, 0x50, 0x44, 0x46 }) ? "pdf" : content.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ? "png" : content.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "jpg" : "bin";
    return Results.File(content, "application/octet-stream", $"izin-{id}.{type}");
  }
  /// <summary>
  /// The attachment store receives a callback that loads the owner row using the 7-1-10 workplace
  /// mode on the same connection, along with the label and flag shown.
  /// </summary>
  private PersonnelAttachmentStore WorkplaceAttachments(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds,
    async (id, tx, ct) => await Store(c).Row(catalog.Mode("7-1-10"), id, tx, ct), "İşyeri belgesi", true);
  internal async Task<object> WorkplaceDocuments(int owner, CancellationToken ct)
  {
    await Demand("7-1-10", "Oku", ct);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    return new { items = await WorkplaceAttachments(c).List(owner, null, ct) };
  }
  internal async Task<IResult> WorkplaceDownload(int owner, int document, CancellationToken ct)
  {
    await Demand("7-1-10", "Oku", ct);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    var row = await WorkplaceAttachments(c).Document(owner, document, null, ct);
    // A missing Belge value yields an empty file. Path.GetFileName removes any directory part from
    // DosyaAdi, and a null name falls back to "isyeri-belgesi".
    return Results.File((row.GetValueOrDefault("Belge") as byte[]) ?? [], "application/octet-stream", Path.GetFileName(Convert.ToString(row.GetValueOrDefault("DosyaAdi"))) ?? "isyeri-belgesi");
  }
  internal async Task<object> SaveWorkplaceDocument(PersonnelDocumentSave input, bool delete, CancellationToken ct)
  {
    // The owner id travels in PersonnelId and must be positive, so the workplace card has to be
    // saved first. Deleting needs Cikar and saving needs Duzenle.
    if (input.PersonnelId <= 0) throw new ArgumentException("Önce işyeri kartını kaydedin.");
    await Demand("7-1-10", delete ? "Cikar" : "Duzenle", ct);
    CheckScope(input.Scope);
    await using var c = menu.SirketBaglantisiOlustur();
    await c.OpenAsync(ct);
    await WorkplaceAttachments(c).Save(input, delete, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    return new { ok = true };
  }
}
