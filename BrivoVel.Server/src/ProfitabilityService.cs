/*
 * Serves the profitability analysis API: report options, the report itself, saving computed costs
 * from a report, and saved pivot layouts for each mode. Each service method first calls Demand,
 * which loads the menu context, resolves the user's customer access and reads the user's flags and
 * the company's purchase price list type. Report and SaveCosts build the same table inside a
 * serializable transaction on the company connection. Report returns a SHA-256 fingerprint of its
 * rows, and SaveCosts writes costs only when a rebuilt table hashes to the same value.
 * ProfitabilityEndpoints maps the HTTP routes and turns the known exception types into status
 * codes.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using BrivoVel.Application;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;
sealed class ProfitabilityService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IWebHostEnvironment environment)
{
    /// <summary>
    /// Passed to CustomersAsync as the program identifier when resolving customer access.
    /// </summary>
    internal const string Program = "2-3-3";
    /// <summary>
    /// Combines user id and company id. Options hands it to the client, and later requests must
    /// send it back, so a request prepared under another user or company fails in Demand.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// Reads and parses the manifest again on every call. Callers own the returned document and
    /// dispose it.
    /// </summary>
    JsonDocument Manifest() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "profitability.json")));
    async Task<(CustomerAccess Access, Dictionary<string, object?> User, int? Pricing)> Demand(string? scope, string mode, System.Threading.CancellationToken ct, bool opening = false)
    {
        // Rejects with 409 before any work when no real company database is configured or demo
        // mode is forced.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Karlılık Analizi gerçek şirket bağlantısı gerektirir.", 409);
        // Must run before the scope comparison and the role checks, because both read
        // menu.AktifKullanici.
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program);
        // Only Options passes opening=true, since it is the call that issues the scope in the
        // first place.
        if (!opening && scope != Scope) throw new ErpAccessDeniedException();
        // The material and expenses modes are admin-only. Options filters the same two keys out of
        // the modes list it returns.
        if (!menu.AktifKullanici.Admin && (mode is "material" or "expenses")) throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Single throws unless exactly one user row matches.
        var user = (await SqlRowReader.Read(c, null, "SELECT AktifBolum,KarlilikAnalizindeToplamlarKapali,BelgeselKarlilikAnaliziYetkisi FROM Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
        var company = (await SqlRowReader.Read(c, null, "SELECT AlisFiyatListesiTipi FROM Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // A NULL AlisFiyatListesiTipi becomes null; any other value is converted to int.
        return (access, user, company["AlisFiyatListesiTipi"] == null ? null : Convert.ToInt32(company["AlisFiyatListesiTipi"]));
    }

    internal async Task<object> Options(int materialId, int customerId, int documentId, System.Threading.CancellationToken ct)
    {
        // Zero means "not given"; only negative ids are rejected.
        if (materialId < 0 || customerId < 0 || documentId < 0) throw new ArgumentException("Rapor bağlamı geçersiz.");
        var d = await Demand(null, "detail", ct, true);
        // Document-level reports need admin rights or the BelgeselKarlilikAnaliziYetkisi flag.
        // Report and SaveCosts repeat this check.
        if (documentId > 0 && !menu.AktifKullanici.Admin && d.User["BelgeselKarlilikAnaliziYetkisi"] is not true) throw new ErpAccessDeniedException();
        using var doc = Manifest();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        Task<List<Dictionary<string, object?>>> rows(string sql, params (string, object?)[] args) => SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, args);
        var filters = new Dictionary<string, object?>();
        // The three lists share one query template. Table and column names come from this fixed
        // tuple array, and only the company number is a parameter. NULL codes become '' and the
        // label is the first matching name, or ''.
        foreach (var (field, column, source, key) in new[] { ("categories","Kategorikodu","MalzemeKategorileri","Kategorikodu"), ("subcategories","AltKategorikodu","MalzemeAltKategoriler","AltKategorikodu"), ("groups","GrupKodu","MalzemeGruplari","GrupKodu") })
            filters[field] = await rows($"SELECT DISTINCT ISNULL(m.{column},'') value,ISNULL((SELECT TOP(1) k.Adi FROM {source} k WHERE k.{key}=m.{column} AND k.SirketKodu=m.SirketKodu),'') label FROM Malzemeler m WHERE m.SirketKodu=@company ORDER BY value", ("@company", menu.SirketNo));
        filters["warehouses"] = await rows("SELECT AmbarKodu value,AmbarKodu+N' - '+ISNULL(Adi,'') label FROM MalzemeAmbarlari WHERE SirketKodu=@company AND ISNULL(AmbarKodu,'')<>'' ORDER BY AmbarKodu", ("@company", menu.SirketNo));
        // The default date range is today in Turkey time, not server-local time.
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time").Date;
        var from = today;
        var to = today;
        int method = 0;
        var title = "Tüm Malzemeler";
        // Only the first positive id counts, in the order material, customer, document. For
        // example, materialId=5 with customerId=9 gives a material report.
        if (materialId > 0 || customerId > 0 || documentId > 0)
        {
            // A context report covers January 1 of the current year through today, unless the
            // document branch narrows it.
            from = new(today.Year, 1, 1);
            if (materialId > 0)
            {
                // A missing or other-company material is reported as access denied, not as not
                // found.
                var material = (await rows("SELECT Kodu,Adi FROM Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", ("@id", materialId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                title = "Tek Malzeme Karlılık : " + material["Kodu"] + " - " + material["Adi"];
            }
            else if (customerId > 0)
            {
                var customer = (await rows("SELECT Kodu,Adi FROM Cariler WHERE CariId=@id AND SirketKodu=@company", ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                title = "Tek Cari Karlılık : " + customer["Kodu"] + " - " + customer["Adi"];
                // The customer and document branches set method 2; the other cases keep 0.
                method = 2;
            }
            else
            {
                // The department clause limits lookups to documents in the user's permitted
                // departments. Its {{header}} placeholder is replaced with the table name.
                var document = (await rows("SELECT No,Tarih FROM Belgeler WHERE BelgeId=@id AND SirketKodu=@company AND " + DynamicSalesStore.DepartmentSql(d.Access, SqlXmlList.Rows).Replace("{{header}}", "Belgeler"), ("@id", documentId), ("@company", menu.SirketNo), ("@departments", SqlXmlList.Serialize(d.Access.Departments)))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                var date = Convert.ToDateTime(document["Tarih"]).Date;
                // A document report covers only the document's own date.
                to = from = date;
                title = "Tek Belge Karlılık : " + document["No"];
                method = 2;
            }
        }
        var admin = menu.AktifKullanici.Admin;
        // The elements are cloned because doc is disposed when the method returns, and elements
        // that are not cloned would become unusable.
        return new
        {
            scope = Scope, from, to, method, title, filters, gridColumns = doc.RootElement.GetProperty("gridColumns").Clone(), modes = doc.RootElement.GetProperty("modes").EnumerateArray().Where(m => admin || (m.GetProperty("key").GetString() is not ("material" or "expenses"))).Select(m => m.Clone()).ToArray(),
            admin,
            totalsHidden = d.User["KarlilikAnalizindeToplamlarKapali"] is true,
            canMonthlySales = admin || d.User["KarlilikAnalizindeToplamlarKapali"] is not true
        };
    }

    internal async Task<object> Report(ProfitabilityFilter f, System.Threading.CancellationToken ct)
    {
        // Validation runs before Demand, so malformed filters fail before any database work.
        ProfitabilityStore.Validate(f);
        var d = await Demand(f.Scope, f.Mode, ct);
        if (f.DocumentId > 0 && !menu.AktifKullanici.Admin && d.User["BelgeselKarlilikAnaliziYetkisi"] is not true) throw new ErpAccessDeniedException();
        using var doc = Manifest();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the rows, and therefore the fingerprint, consistent for the
        // whole read. Nothing is written, and the commit only ends the transaction.
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // A NULL AktifBolum is passed as an empty string.
        var table = await new ProfitabilityStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, d.Access, Convert.ToString(d.User["AktifBolum"]) ?? "", doc.RootElement, d.Pricing).Report(f, ct, tx);
        var rows = ProfitabilityStore.Rows(table);
        var fingerprint = Fingerprint(rows);
        await tx.CommitAsync(ct);
        return new { rows, recordsCount = table.Rows.Count, fingerprint };
    }

    /// <summary>
    /// SHA-256 over the JSON serialization of the rows, as 64 uppercase hex characters. Any change
    /// to any row value changes the hash.
    /// </summary>
    static string Fingerprint(object rows) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows)));

    internal async Task<object> SaveCosts(ProfitabilityCostSave request, System.Threading.CancellationToken ct)
    {
        var f = request.Filter;
        ProfitabilityStore.Validate(f);
        // Costs can only be saved from a detail report, and the fingerprint must have the
        // 64-character length that Fingerprint produces.
        if (f.Mode != "detail" || request.Fingerprint == null || request.Fingerprint.Length != 64) throw new ArgumentException("Hazırlanmış detay raporu gerekli.");
        var d = await Demand(f.Scope, f.Mode, ct);
        if (f.DocumentId > 0 && !menu.AktifKullanici.Admin && d.User["BelgeselKarlilikAnaliziYetkisi"] is not true) throw new ErpAccessDeniedException();
        using var doc = Manifest();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var table = await new ProfitabilityStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, d.Access, Convert.ToString(d.User["AktifBolum"]) ?? "", doc.RootElement, d.Pricing).Report(f, ct, tx);
        // The report is rebuilt and compared by exact, case-sensitive string match. On a mismatch
        // the method throws before writing, and the uncommitted transaction is disposed without
        // saving anything.
        if (Fingerprint(ProfitabilityStore.Rows(table)) != request.Fingerprint) throw new CardRuleException("Raporun dayandığı veriler değişti. Raporu yeniden hazırlayıp kontrol edin; hiçbir kalem kaydedilmedi.", 409);
        // The cost write uses the same serializable transaction as the rebuild, so it works on the
        // rows that were just verified.
        await new ProfitabilityCostStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, d.Access).Write(table, tx, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        await tx.CommitAsync(ct);
        return new { recordsCount = table.Rows.Count };
    }
    /// <summary>
    /// Layouts are keyed by user, company and "profitability:" plus the mode, so each pivot tab
    /// keeps its own set.
    /// </summary>
    WebPivotLayoutStore LayoutStore(Microsoft.Data.SqlClient.SqlConnection c, string mode) => new(c, settings.CommandTimeoutSeconds, menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.AktifKullanici.DisplayName, "profitability:" + mode);
    /// <summary>
    /// Allowed pivot tabs. "detail" is not among them, so it has no saved layouts.
    /// </summary>
    static void Mode(string mode) { if (mode is not ("customer" or "material" or "document" or "category" or "expenses" or "income" or "returns")) throw new ArgumentException("Pivot sekmesi geçersiz."); }
    internal async Task<object> Layouts(string? scope, string mode, System.Threading.CancellationToken ct)
    {
        Mode(mode);
        await Demand(scope, mode, ct);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { layouts = await LayoutStore(c, mode).List(ct) };
    }
    internal async Task<object> Save(string mode, PivotLayoutSave f, System.Threading.CancellationToken ct)
    {
        Mode(mode);
        await Demand(f.Scope, mode, ct);
        using var doc = Manifest();
        // The allowed field names are the "field" values listed under this mode in the manifest.
        var fields = doc.RootElement.GetProperty("modes").EnumerateArray().Single(m => m.GetProperty("key").GetString() == mode)
            .GetProperty("fields").EnumerateArray().Select(x => x.GetProperty("field").GetString()!).ToHashSet();
        // Rejects layouts that use fields not declared for this mode.
        PivotLayoutRules.Validate(f.Layout, fields);
        // Id and Revision may be zero here; only negative values and blank or overlong names are
        // rejected.
        if (string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 200 || f.Id < 0 || f.Revision < 0) throw new ArgumentException("Düzen adı veya sürümü geçersiz.");
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (id, revision) = await LayoutStore(c, mode).Save(f, ct);
        return new { id, revision };
    }
    internal async Task<object> Delete(string mode, PivotLayoutDelete f, System.Threading.CancellationToken ct)
    {
        Mode(mode);
        await Demand(f.Scope, mode, ct);
        // Unlike Save, deleting needs a positive id and revision.
        if (f.Id < 1 || f.Revision < 1) throw new ArgumentException("Silinecek düzen seçilmedi.");
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await LayoutStore(c, mode).Delete(f, ct);
        return new { ok = true };
    }
}
static class ProfitabilityEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Missing query values default to 0, which Options treats as "not given".
        app.MapGet("/api/profitability/options", async (int? materialId, int? customerId, int? documentId, ProfitabilityService s, CancellationToken ct) => await Result(() => s.Options(materialId ?? 0, customerId ?? 0, documentId ?? 0, ct)));
        app.MapPost("/api/profitability/report", async (ProfitabilityFilter f, ProfitabilityService s, CancellationToken ct) => await Result(() => s.Report(f, ct)));
        app.MapPost("/api/profitability/costs", async (ProfitabilityCostSave f, ProfitabilityService s, CancellationToken ct) => await Result(() => s.SaveCosts(f, ct)));
        // The true flag tells Result to use the layout-store wording for SQL error 208.
        app.MapGet("/api/profitability/layouts/{mode}", async (string mode, string scope, ProfitabilityService s, CancellationToken ct) => await Result(() => s.Layouts(scope, mode, ct), true));
        app.MapPost("/api/profitability/layouts/{mode}", async (string mode, PivotLayoutSave f, ProfitabilityService s, CancellationToken ct) => await Result(() => s.Save(mode, f, ct), true));
        app.MapPost("/api/profitability/layouts/{mode}/delete", async (string mode, PivotLayoutDelete f, ProfitabilityService s, CancellationToken ct) => await Result(() => s.Delete(mode, f, ct), true));
    }
    /// <summary>
    /// Converts expected failures into responses. Exceptions not caught here propagate to the host.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action, bool layout = false)
    {
        // ArgumentException gives 400, CardRuleException uses its own status, and access denial
        // gives 403. A missing company selection gives 409. Any SqlException gives 503, and error
        // 208 gets its own message.
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Karlılık Analizi veya şirket için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(title: ex.Number == 208 ? (layout ? "Pivot düzen deposu eksik. SystemDb 015-WebPivotLayout.sql kurulumunu kontrol edin." : "Karlılık Analizi sorgusundaki ERP tablo veya SQL işlevi bulunamadı (SQL 208). Sunucu veritabanı uyumluluğunu ve rapor şemasını kontrol edin; kısmi sonuç üretilmedi.") : ("Karlılık Analizi tamamlanamadı (SQL " + ex.Number + "). Kısmi sonuç üretilmedi."), statusCode: 503); }
    }
}
