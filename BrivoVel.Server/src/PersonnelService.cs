/*
 * Serves the personnel card screens against the company database: listing, opening, saving,
 * deleting, documents, field lookups, salary calculation, printing and read-only related views
 * such as movements and statements. Nearly every entry point first passes an access gate (Demand,
 * DemandLookup or DemandRelated). The gate loads the menu session, refuses demo mode, and checks
 * company use, read permission and the requested action. Most entry points then consult
 * Restricted, a per-user flag in the system database that hides salary data. Company data is
 * reached through a PersonnelStore on a connection opened per call. Writes carry a Scope token
 * that must match the current session, and Calculate also compares a version string.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using BrivoVel.Application.PersonnelPayroll;

namespace BrivoVel.Server;

/// <summary>
/// The menu holds the active user, company and department. Most methods read them only after Demand
/// or DemandRelated has loaded the menu and confirmed a user, which is why later code dereferences
/// AktifKullanici without further checks.
/// </summary>
internal sealed class PersonnelService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration config,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
{
    /// <summary>
    /// True when database settings are not configured, or when Platform:ForceDemo is set; a missing
    /// key reads as false, so only an explicit true forces demo.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Session token built from user id and company id, e.g. user 5 in company 2 gives
    /// "5:2:personnel". Open and Preview hand it out, and CheckScope compares it with what the
    /// client sends back.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:personnel";
    /// <summary>
    /// Re-reads and deserializes the JSON catalog on every access, so methods that need it more
    /// than once copy it into a local first. The null-forgiving operator assumes the file holds a
    /// catalog; a missing file throws.
    /// </summary>
    private PersonnelField[] Fields =>
        JsonSerializer.Deserialize<PersonnelCatalog>(
            File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "personnel-fields.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.Fields;
    private JsonElement[] Columns
    {
        get
        {
            // The document is disposed when the getter ends, so each element is cloned to stay
            // usable after that.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "personnel-fields.json")));
            var fields = document.RootElement.GetProperty("columns");
            return fields.EnumerateArray().Select(item => item.Clone()).ToArray();
        }
    }
    private sealed record PersonnelCatalog(PersonnelField[] Fields);
    /// <summary>
    /// Asks the identity service whether the active user may perform one action in one program.
    /// </summary>
    private async Task<bool> Permission(string program, string action, CancellationToken ct)
    {
        return await identities.CustomerPermission(menu.AktifKullanici, action, ct, program);
    }
    /// <summary>
    /// Checks run in a fixed order: known program, no demo, menu loaded, user present, company
    /// access, read right, then the requested action. Read is required even when the action is Ekle
    /// or Cikar. An unknown program gives ArgumentException; every other failure gives
    /// ErpAccessDeniedException.
    /// </summary>
    private async Task Demand(string program, string action, CancellationToken ct)
    {
        if (!PersonnelRules.Programs.Contains(program)) throw new ArgumentException("Personel menüsü geçersiz.");
        if (Demo) throw new ErpAccessDeniedException();
        // Must run before AktifKullanici or SirketNo is read, because the session values come from
        // this load.
        await menu.YukleAsync(ct);
        _ = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) || !await Permission(program, "Oku", ct) || !await Permission(program, action, ct))
            throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Reads the flag from the system database, not the company one. Anything other than exactly
    /// one user row counts as restricted, so a missing user hides salary data. With one row, only a
    /// stored true restricts; false or null does not.
    /// </summary>
    private async Task<bool> Restricted(CancellationToken ct)
    {
        await using var sql = menu.SistemBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var rows = await SqlRowReader.Read(sql, null, "SELECT PersonelMaasBilgisiVeHareketGoremez FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id));
        return rows.Count != 1 || rows[0]["PersonelMaasBilgisiVeHareketGoremez"] is true;
    }
    /// <summary>
    /// Each store binds the given connection to the active company number and the configured
    /// command timeout.
    /// </summary>
    private PersonnelStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);
    /// <summary>
    /// Rejects a request with 409 when the token the client received from Open differs from the
    /// current session, e.g. the user switched company between opening and saving a card.
    /// </summary>
    private void CheckScope(string scope)
    {
        if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Personel kartını yeniden açın.", StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// Demo mode returns an empty, fully shaped payload before any permission or database work, so
    /// the client can render the page. Real mode gates on Oku and passes the restricted flag to the
    /// store's list query.
    /// </summary>
    internal async Task<object> List(string program, CancellationToken ct)
    {
        if (!PersonnelRules.Programs.Contains(program)) throw new ArgumentException("Personel menüsü geçersiz.");
        if (Demo) return new { demo = true, rows = Array.Empty<object>(), links = new { movements = false, statement = false, assets = false, work = false, attendance = false }, restricted = false, message = "Örnek ortamda personel kayıtları değiştirilmez." };
        await Demand(program, "Oku", ct);
        var restricted = await Restricted(ct);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        var items = await store.List(restricted, ct);
        var lookups = await Lookups(store, ct);
        foreach (var item in items)
        {
            foreach (var reference in PersonnelReferences.All)
            {
                // Values are compared as strings so that numeric ids of different CLR types still
                // match; the lookups come from Lookups below, keyed by the reference field.
                var label = ((List<Dictionary<string, object?>>)lookups[reference.Field]!).FirstOrDefault(r => Convert.ToString(r["value"]) == Convert.ToString(item.GetValueOrDefault(reference.Field)));
                // Picks the display column for each reference; any field not named here, including
                // DepartmanKodu, writes to DepartmanKoduAdi.
                var target = reference.Field switch { "MeslekId" => "MeslekKoduAdi", "IsyeriId" => "IsyeriKoduAdi", "SigortaId" => "SigortaKoduAdi", "SSKGrupId" => "SSKGrupKoduAdi", "KanunId" => "KanunKoduAdi", "VardiyaId" => "VardiyaAdi", _ => "DepartmanKoduAdi" };
                // When no lookup entry matches, the raw reference value is shown instead of a
                // label.
                item[target] = label?.GetValueOrDefault("label") ?? item.GetValueOrDefault(reference.Field);
                // A department with a task code shows both, e.g. label A and GorevKodu B give "A /
                // B".
                if (reference.Field == "DepartmanKodu" && !string.IsNullOrWhiteSpace(Convert.ToString(item.GetValueOrDefault("GorevKodu")))) item[target] = Convert.ToString(item[target]) + " / " + Convert.ToString(item["GorevKodu"]);
            }
        }
        var links = new Dictionary<string, bool>();
        // Movements and statement links stay off for restricted users whatever their permissions;
        // the && short-circuit skips the permission call in that case.
        foreach (var source in new[] { "movements", "statement", "assets", "work", "attendance" })
            links[source] = !(source is "movements" or "statement" && restricted) && await Permission(PersonnelRelatedRules.Program(source), "Oku", ct);
        // Restricted users receive only the whitelisted non-salary columns, and update access is
        // forced off. Create and delete still follow plain permissions.
        return new
        {
            demo = false,
            rows = items,
            links,
            columns = Columns.Where(col => !restricted || new[] { "Kodu", "Adi", "Soyad", "TckNo", "Aktif", "IstenAyrildi", "DepartmanKoduAdi", "GorevKodu", "CepTelNo", "Adres", "SonCalismaGunFarki" }.Contains(col.GetProperty("field").GetString())),
            salaryHidden = restricted,
            access = new { create = await Permission(program, "Ekle", ct), update = !restricted && await Permission(program, "Duzenle", ct), delete = await Permission(program, "Cikar", ct), admin = menu.AktifKullanici.Admin }
        };
    }

    /// <summary>
    /// Id 0 opens a blank card and needs Ekle; a positive id needs Oku and an unrestricted user.
    /// Negative ids are rejected before any access check.
    /// </summary>
    internal async Task<object> Open(string program, int id, CancellationToken ct)
    {
        if (id < 0) throw new ArgumentException("Personel kimliği geçersiz.");
        await Demand(program, id == 0 ? "Ekle" : "Oku", ct);
        if (id > 0 && await Restricted(ct)) throw new ErpAccessDeniedException();
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        var fields = Fields;
        var row = id > 0 ? await store.Row(id, null, ct) : new Dictionary<string, object?>();
        var family = id > 0 ? await store.Family(id, null, ct) : new List<Dictionary<string, object?>>();
        if (id == 0)
        {
            // Blank card defaults by field kind: false, 0, empty text, or null for any other kind.
            // The next lines then override selected flags to true and set fixed payroll defaults.
            foreach (var field in fields) row[field.Key] = field.Kind switch { "boolean" => false, "decimal" => 0m, "text" => "", _ => null };
            foreach (var key in new[] { "Aktif", "SSK", "Issizlik", "Gelir", "Damga", "BordroHesapla" }) row[key] = true;
            row["NetBrut"] = 1; row["GelirVerYontemi"] = ""; row["UcretTuru"] = 0; row["UcretNevi"] = 0;
            // Takes the most recent payroll constant by year then month, ignoring nulls; the
            // salary defaults to it, or 0 when no constant exists.
            var hasi = await store.Read("SELECT TOP(1) AsgariUcret16YasBuyukler FROM dbo.PersonelBordroSabitleri WHERE SirketKodu=@company AND AsgariUcret16YasBuyukler IS NOT NULL ORDER BY Yil DESC,Ay DESC", null, ct);
            row["Maasi"] = hasi.FirstOrDefault()?.GetValueOrDefault("AsgariUcret16YasBuyukler") ?? 0m;
            var productionNumbers = await ErpNumbering.Read(sql, null, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, menu.BolumNo ?? "", 18, 1), ct);
            // The preview of the standard numbering mode becomes the proposed code, or empty when
            // that mode is absent.
            row["Kodu"] = productionNumbers.FirstOrDefault(n => n.Mode == "standard")?.Preview ?? "";
        }
        // Numbering is read for existing cards too, and only standard-mode entries are returned.
        var numbers = await ErpNumbering.Read(sql, null, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, menu.BolumNo ?? "", 18, 1), ct);
        // Version is computed from the card row and its family rows and is empty for new cards.
        // Calculate rejects a request whose version no longer matches the stored data.
        // productionNumber is true only for an existing card whose user lacks Duzenle.
        return new
        {
            numbers = numbers.Where(n => n.Mode == "standard"),
            id,
            scope = Scope,
            version = id > 0 ? PersonnelStore.Version(row, family) : "",
            values = CardRecordValues.Text(row),
            family = family.Select(CardRecordValues.Text),
            fields,
            familyColumns = PersonnelStore.FamilyCatalog,
            productionNumber = id > 0 && (!await Permission(program, "Duzenle", ct)),
            lookups = await Lookups(store, ct)
        };
    }

    /// <summary>
    /// Family rows must be non-null and present; Documents may be null, but none of its entries may
    /// be. New cards need Ekle and existing ones Duzenle. A restricted user may still create a card
    /// but not edit one.
    /// </summary>
    internal async Task<object> Save(string program, PersonnelSave input, CancellationToken ct)
    {
        if (input.Id < 0 || input.Values == null || input.Family == null || input.Family.Any(r => r == null) || input.Documents?.Any(d => d == null) == true) throw new ArgumentException("Personel kaydı geçersiz.");
        await Demand(program, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (input.Id > 0 && await Restricted(ct)) throw new ErpAccessDeniedException();
        CheckScope(input.Scope);
        var fields = Fields;
        // Raw values are converted by the field catalog before any company connection is opened,
        // so malformed input fails without touching the database.
        var values = PersonnelRules.Parse(fields, input.Values);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        // The store returns the saved card's id, which is the new id when a card is created. A
        // missing default department code is passed as an empty string.
        var id = await store.Save(input, values, fields, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, menu.AktifKullanici.DefaultDepartmentCode ?? "", ct);
        return new { id };
    }

    /// <summary>
    /// Delete needs Cikar. Any other command needs only Oku, but the user must also be an admin.
    /// </summary>
    internal async Task<object> Command(string program, PersonnelCommand input, bool delete, CancellationToken ct)
    {
        if (input.Id <= 0) throw new ArgumentException("Personel seçin.");
        await Demand(program, delete ? "Cikar" : "Oku", ct);
        CheckScope(input.Scope);
        if (!delete && !menu.AktifKullanici!.Admin) throw new ErpAccessDeniedException();
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        await Store(sql).Command(input, delete, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }

    /// <summary>
    /// Returns only the id, a fresh scope and the current version of an existing card.
    /// </summary>
    internal async Task<object> Preview(string program, int id, CancellationToken ct)
    {
        await Demand(program, "Oku", ct);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        var row = await store.Row(id, null, ct);
        var family = await store.Family(id, null, ct);
        return new
        {
            id,
            scope = Scope,
            version = PersonnelStore.Version(row, family)
        };
    }

    private async Task<Dictionary<string, object?>> Lookups(PersonnelStore store, CancellationToken ct)
    {
        var result = new Dictionary<string, object?>();
        foreach (var reference in PersonnelReferences.All)
        {
            result[reference.Field] = await store.Read($"SELECT [{reference.Id}] value,{reference.Label} label FROM dbo.[{reference.Table}] WHERE {(reference.Global ? "1=1" : "SirketKodu=@company")} ORDER BY label", null, ct);
        }
        return result;
    }

    /// <summary>
    /// Document listing needs read access and an unrestricted user.
    /// </summary>
    internal async Task<object> Documents(string program, int id, CancellationToken ct)
    {
        await Demand(program, "Oku", ct);
        if (await Restricted(ct)) throw new ErpAccessDeniedException();
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        return new { rows = await Store(sql).Documents(id, null, ct) };
    }

    internal async Task<object> Download(string program, int id, int document, CancellationToken ct)
    {
        await Demand(program, "Oku", ct);
        if (await Restricted(ct)) throw new ErpAccessDeniedException();
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var doc = await Store(sql).Document(id, document, null, ct);
        // A missing blob downloads as an empty file; the stored file name is reduced to its last
        // path segment.
        return Results.File(doc.GetValueOrDefault("Belge") as byte[] ?? Array.Empty<byte>(), "application/octet-stream", Path.GetFileName(Convert.ToString(doc.GetValueOrDefault("DosyaAdi"))) ?? "personel-belgesi");
    }

    /// <summary>
    /// Documents attach only to a saved card. The delete flag switches between removal and save,
    /// and both need Duzenle, an unrestricted user and a matching scope.
    /// </summary>
    internal async Task<object> SaveDocument(string program, PersonnelDocumentSave input, bool delete, CancellationToken ct)
    {
        if (input.PersonnelId <= 0) throw new ArgumentException("Önce personel kartını kaydedin.");
        await Demand(program, "Duzenle", ct);
        if (await Restricted(ct)) throw new ErpAccessDeniedException();
        CheckScope(input.Scope);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        await Store(sql).SaveDocument(input, delete, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }

    /// <summary>
    /// Uses the same gate as Lookup, then delegates to the classification service for the
    /// cost-center kind.
    /// </summary>
    internal async Task<object> CostCenters(string program, MaterialClassificationService classifications, CancellationToken ct)
    {
        await DemandLookup(program, ct);
        return await classifications.List(MaterialClassification.CostCenters.Kind, ct);
    }

    /// <summary>
    /// Lookups expose company data beside the card, so they require both read access and an
    /// unrestricted user.
    /// </summary>
    private async Task DemandLookup(string program, CancellationToken ct)
    {
        await Demand(program, "Oku", ct);
        if (await Restricted(ct)) throw new ErpAccessDeniedException();
    }

    internal async Task<object> Lookup(string program, string field, string search, string? department, CancellationToken ct)
    {
        await DemandLookup(program, ct);
        // Some fields also need read access in the program that owns their data: MuhasebeKodu
        // needs "13-1-1", MasrafMerkeziKodu needs the cost-center program, and HizmetKodu-prefixed
        // fields need "1-1-1".
        string? target = field == "MuhasebeKodu" ? "13-1-1" : field == "MasrafMerkeziKodu" ? MaterialClassification.CostCenters.Program : field.StartsWith("HizmetKodu", StringComparison.Ordinal) ? "1-1-1" : null;
        if (target != null && !await Permission(target, "Oku", ct)) throw new ErpAccessDeniedException();
        if (search?.Length > 100 || department?.Length > 100) throw new ArgumentException("Personel araması çok uzun.");
        // Each entry gives a base query ending in a WHERE clause, then the code and name columns
        // used for search and ordering. HizmetKodu fields are accepted only if the catalog defines
        // that exact key; any other field is rejected.
        var spec = field switch
        {
            "GorevKodu" => ("SELECT g.Id id,g.Adi code,g.Adi name FROM dbo.PersonelDepertmanGorevleri g JOIN dbo.PersonelDepertman d ON d.ID=g.DepartmanId AND d.SirketKodu=@company WHERE g.SirketKodu=@company AND d.Kodu=@department", "g.Adi", "g.Adi"),
            "MuhasebeKodu" => ("SELECT Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company", "Kod", "Adi"),
            "MasrafMerkeziKodu" => ("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company", "Kodu", "Adi"),
            "OzelKodu" => ("SELECT ID id,OzelKodu code,Adi name FROM dbo.PersonelOzelKodlari WHERE SirketKodu=@company", "OzelKodu", "Adi"),
            _ when field.StartsWith("HizmetKodu", StringComparison.Ordinal) && Fields.Any(f => f.Key == field) => ("SELECT MalzemeId id,Kodu code,Adi name FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu IN(4,6)", "Kodu", "Adi"),
            _ => throw new ArgumentException("Personel seçim alanı geçersiz.")
        };
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        // Only service-code lookups fetch the customer scope; the other lookups skip this filter.
        var access = target == "1-1-1" ? await identities.CustomerScopeAsync(menu.AktifKullanici!, menu.SirketNo, ct) : null;
        // A limited scope still lets rows with no YetkiKodu through, along with rows whose code
        // appears in the XML-serialized @codes list.
        var scope = access is { Unrestricted: false } ? $" AND (YetkiKodu IS NULL OR YetkiKodu=N'' OR YetkiKodu IN(SELECT [value] FROM {SqlXmlList.Rows("@codes")}))" : "";
        // An empty search matches everything; otherwise the trimmed text must occur in the code or
        // name column. A null search becomes an empty string.
        var rows = await Store(sql).Read($"{spec.Item1}{scope} AND (@search=N'' OR CHARINDEX(@search,{spec.Item2})>0 OR CHARINDEX(@search,{spec.Item3})>0) ORDER BY {spec.Item2}", null, ct, ("@search", search?.Trim() ?? ""), ("@department", department ?? ""), ("@codes", SqlXmlList.Serialize(access?.Codes ?? [])));
        // For GorevKodu the first code found is offered as the selection. truncated is set when
        // there is no search and over 100 rows, while the rows list itself is returned uncut.
        return new { selected = field == "GorevKodu" ? rows.FirstOrDefault()?.GetValueOrDefault("code") : null, rows, total = rows.Count, truncated = string.IsNullOrWhiteSpace(search) && rows.Count > 100 };
    }

    internal async Task<object> Calculate(string program, PersonnelPayrollRequest input, CancellationToken ct)
    {
        // Only the "minimum" and "convert" operations are accepted, with NetGross 0 or 1.
        if (input.Id < 0 || input.Operation is not ("minimum" or "convert") || input.NetGross is < 0 or > 1) throw new ArgumentException("Personel ücret hesabı geçersiz.");
        await Demand(program, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (input.Id > 0 && await Restricted(ct)) throw new ErpAccessDeniedException();
        CheckScope(input.Scope);
        // The salary goes through the same catalog parsing as a save, then is checked against the
        // Personel table schema; a missing value counts as 0.
        var parsed = PersonnelRules.Parse(Fields, new() { ["Maasi"] = input.Salary });
        var salary = Convert.ToDecimal(parsed.GetValueOrDefault("Maasi") ?? 0m);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(sql, null, "Personel", settings.CommandTimeoutSeconds, ct), parsed, false);
        // For existing cards the client's version must still match the stored row and family,
        // otherwise 409.
        if (input.Id > 0)
        {
            var row = await store.Row(input.Id, null, ct);
            var family = await store.Family(input.Id, null, ct);
            if (PersonnelStore.Version(row, family) != input.Version) throw new CardRuleException("Personel değişti. Kartı yeniden açın.", StatusCodes.Status409Conflict);
        }
        // Payroll context and conversion use the server's current month and year.
        var date = DateTime.Today;
        var context = await store.Payroll(input.Id, date.Month, date.Year, null, ct);
        var value = input.Operation == "minimum"
            ? PersonnelPayrollRules.Minimum(context, input.Id, input.NetGross, input.Kind)
            : PersonnelPayrollRules.ConvertSalary(context, input.Id, salary, input.NetGross, date.Month, date.Year);
        // Invariant culture keeps a dot as the decimal separator whatever the server culture, e.g.
        // "17002.12".
        return new { salary = value.ToString(CultureInfo.InvariantCulture) };
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        // Only module 18 print types 7, 8 and 9 for one positive card id are accepted, with no
        // cash, material, project, department or customer filters and visibility "all".
        if (input.Module != 18 || input.Type is not (7 or 8 or 9) || input.DocumentId <= 0 ||
            (input.CashIds?.Length ?? 0) > 0 || (input.MaterialIds?.Length ?? 0) > 0 || (input.ProjectIds?.Length ?? 0) > 0 ||
            (input.Departments?.Length ?? 0) > 0 || input.CustomerId != 0 || input.Visibility != "all")
            throw new ArgumentException("Personel baskısı için tek personel kartı seçin.");
        // Falls back to program "7-1-1" when the request names none.
        await Demand(input.PersonnelProgram ?? "7-1-1", "Oku", ct);
        if (await Restricted(ct)) throw new ErpAccessDeniedException();
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var row = await Store(sql).Row(input.DocumentId, null, ct);
        // Type 8 needs a start date and type 9 a leaving date stored on the card; the checks use
        // the saved row, not unsaved edits.
        if (input.Type == 8 && row.GetValueOrDefault("IseBaslangicTarihi") == null) throw new CardRuleException("İşe giriş formu için personel kartındaki işe başlangıç tarihini girip kaydedin.", StatusCodes.Status409Conflict);
        if (input.Type == 9 && row.GetValueOrDefault("AyrilmaTarihi") == null) throw new CardRuleException("İşten çıkış formu için personel kartındaki çıkış tarihini girip kaydedin.", StatusCodes.Status409Conflict);
        // For integer fields with options, the option text is written into the matching Yazi
        // column only when the row has that column and the index is in range, e.g. 2 with options
        // [A,B,C] gives "C".
        foreach (var field in Fields.Where(f => f.Kind == "integer" && f.Options is { Length: > 0 }))
        {
            var key = field.Key + "Yazi";
            if (row.ContainsKey(key) && row.GetValueOrDefault(field.Key) != null)
            {
                var index = Convert.ToInt32(row[field.Key]);
                if (index >= 0 && index < field.Options!.Length) row[key] = field.Options[index];
            }
        }
        var schema = await SqlRecordSchema.Read(sql, null, "Personel", settings.CommandTimeoutSeconds, ct);
        var columns = schema.Select(f =>
        {
            var name = Convert.ToString(f["name"])!;
            // Maps SQL column types to report data types; any unlisted SQL type is reported as
            // string.
            var type = Convert.ToString(f["type"]) switch { "bit" => "boolean", "int" or "tinyint" or "smallint" => "int", "bigint" => "long", "decimal" or "numeric" or "money" or "smallmoney" => "decimal", "real" => "float", "float" => "double", "datetime" or "date" or "datetime2" or "smalldatetime" => "dateTime", "binary" or "image" or "varbinary" or "timestamp" => "base64Binary", _ => "string" };
            return new ReportDataColumn(name, type);
        }).ToArray();
        // Any type other than 7 or 8 reaching here is 9, so it takes the exit form.
        var form = input.Type switch { 7 => "XtraReportPersonnelCardWeb", 8 => "XtraReportPersonnelEntryWeb", _ => "XtraReportPersonnelExitWeb" };
        // The snapshot holds one table containing the single card row.
        return new("PersonelReport", "Personel", form, [new("Personel", columns, [row])]);
    }

    /// <summary>
    /// Like Demand, but the program may also be the related view's own program, and read access is
    /// required on both. Id 0 is allowed except for statements. Movements and statements are
    /// refused to restricted users.
    /// </summary>
    private async Task DemandRelated(string program, int id, string mode, CancellationToken ct)
    {
        var target = PersonnelRelatedRules.Program(mode);
        if (id < 0 || (id == 0 && mode == "statement") || (program != target && !PersonnelRules.Programs.Contains(program))) throw new ArgumentException("Personel bağlantısı veya menüsü geçersiz.");
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        _ = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) || !await Permission(program, "Oku", ct) || !await Permission(target, "Oku", ct))
            throw new ErpAccessDeniedException();
        if (mode is "movements" or "statement" && await Restricted(ct)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Reads departments from the system database and keeps only those in the user's customer
    /// scope, unless that scope is unrestricted.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> StatementDepartments(CancellationToken ct)
    {
        var access = await identities.CustomerScopeAsync(menu.AktifKullanici!, menu.SirketNo, ct);
        await using var sql = menu.SistemBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var rows = await SqlRowReader.Read(sql, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        return rows.Where(r => access.Unrestricted || access.Departments.Contains(Convert.ToString(r["code"]) ?? "")).ToList();
    }

    internal async Task<object> StatementOptions(string program, int id, CancellationToken ct)
    {
        await DemandRelated(program, id, "statement", ct);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        await Store(sql).Row(id, null, ct);
        return new { departments = await StatementDepartments(ct) };
    }

    internal async Task<object> Related(string program, int id, string mode, DateOnly? from, DateOnly? to, CancellationToken ct, string[]? departments = null)
    {
        // && binds tighter than ||, so this throws when from is after to, or when to is
        // DateOnly.MaxValue, which could not take the AddDays(1) used for attendance.
        if (from is not null && to is not null && from > to || to == DateOnly.MaxValue)
            throw new ArgumentException("Personel tarih aralığı geçersiz.");
        // At most 500 department codes, none null and none over 100 characters.
        if (departments?.Length > 500 || departments?.Any(d => d == null || d.Length > 100) == true)
            throw new ArgumentException("Personel bölüm filtresi geçersiz.");
        await DemandRelated(program, id, mode, ct);
        await using var sql = menu.SirketBaglantisiOlustur();
        await sql.OpenAsync(ct);
        var store = Store(sql);
        var card = id > 0 ? await store.Row(id, null, ct) : null;
        // Movements and statement share one query; the statement is derived from it below.
        // Attendance turns an inclusive end day D into midnight of D+1 as an exclusive bound.
        List<Dictionary<string, object?>> rows = mode switch
        {
            "movements" or "statement" => await store.Movements(id, ct),
            "work" => await store.Work(id, ct),
            "assets" => await store.Assets(id, ct),
            "attendance" => await store.Attendance(id, from?.ToDateTime(TimeOnly.MinValue), to?.AddDays(1).ToDateTime(TimeOnly.MinValue), ct),
            _ => throw new ArgumentException("Personel bağlantısı geçersiz.")
        };
        // Adds text forms of the movement type and module computed from the numeric codes, with
        // missing codes read as 0.
        foreach (var row in rows)
            if (mode is "movements" or "statement") { row["TuruSozel"] = PersonnelRelatedRules.MovementType(Convert.ToInt32(row.GetValueOrDefault("HareketModul") ?? 0), Convert.ToInt32(row.GetValueOrDefault("Turu") ?? 0)); row["HareketModulSozel"] = PersonnelRelatedRules.ModuleName(Convert.ToInt32(row.GetValueOrDefault("HareketModul") ?? 0)); }
        decimal debit = 0, credit = 0, balance = 0, total = 0;
        object? ozet = null;
        if (mode == "statement")
        {
            // With no filter every permitted department is used; naming any department outside the
            // permitted set denies the whole request.
            var allowedRows = await StatementDepartments(ct);
            var allowed = allowedRows.Select(r => Convert.ToString(r["code"]) ?? "").ToHashSet();
            var selected = departments == null ? allowed : departments.ToHashSet();
            if (selected.Any(d => !allowed.Contains(d))) throw new ErpAccessDeniedException();
            rows = rows.Where(r => selected.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu")) ?? "")).ToList();
            Dictionary<string, object?>[] statementRows;
            (statementRows, debit, credit, balance, total) = PersonnelRelatedRules.Statement(rows, from, to);
            rows = statementRows.ToList();
            ozet = new { debit, credit, balance, total };
        }
        using var definition = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "personnel-related.json")));
        // Statements reuse the movements column definition.
        var columns = definition.RootElement.GetProperty(mode == "statement" ? "movements" : mode).Clone();
        // Rows are cut down to the defined fields, matched case-insensitively, plus id, which is
        // always present and null when the row lacks it.
        var visibleFields = columns.EnumerateArray().Select(f => f.GetProperty("field").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        visibleFields.Add("id");
        rows = rows.Select(row =>
        {
            var result = row.Where(pair => visibleFields.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            result["id"] = row.GetValueOrDefault("id");
            return result;
        }).ToList();
        // The display name joins first and last name and skips empty parts, e.g. only Adi "Ali"
        // gives "Ali".
        var person = card is null ? null : new { id, code = card.GetValueOrDefault("Kodu"), name = string.Join(" ", new[] { Convert.ToString(card.GetValueOrDefault("Adi")), Convert.ToString(card.GetValueOrDefault("Soyad")) }.Where(s => !string.IsNullOrEmpty(s))) };
        return new { rows, columns, ozet, person, mode, readOnly = true };
    }
}
