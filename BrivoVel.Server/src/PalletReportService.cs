/*
 * Serves pallet reports and their pivot layouts over HTTP. Each endpoint calls PalletReportService
 * through Result, and Result turns known exceptions into problem responses. The service checks the
 * active user and company in Access, opens a company or system SQL connection, and hands the query
 * work to a store class. In demo mode Read returns an empty result without touching the database.
 * Layout reads and writes compare a caller-supplied scope string with the current user and company
 * selection, and refuse any request whose scope does not match.
 */
namespace BrivoVel.Server;

internal sealed class PalletReportService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    public PalletReportService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config) { _menu = menu; _identities = identities; _settings = settings; _config = config; }
    /// <summary>
    /// Evaluated on every use, so a configuration change applies to the next request. Demo is on
    /// when the database settings are not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins the active user id, company id and company number with colons, for example "5:3:1".
    /// Read returns this value so the client can echo it back to Legacy, SaveLayout and
    /// DeleteLayout.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";
    /// <summary>
    /// Mode(kind) is resolved before anything else, so the kind is checked before any database
    /// work. YukleAsync must run before AktifKullanici is read. The user must be allowed to use the
    /// company, and the customer list is loaded for the mode's program. The returned BankContext
    /// carries the company number that every store query filters on.
    /// </summary>
    private async Task<BankContext> Access(string kind, CancellationToken ct)
    {
        var mode = BrivoVel.Application.PalletReports.Mode(kind); await _menu.YukleAsync(ct);
        var user = _menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        var customers = await _identities.CustomersAsync(user, _menu.SirketNo, ct, mode.Program);
        return new BankContext(_menu.SirketNo, _menu.AktifSirket.Id, user.Id, user.DisplayName, customers);
    }
    /// <summary>
    /// Kind "status" and kind "movements" map to their own queries, and every other kind falls
    /// through to CustomerStock. A palletId of 0 asks Movements for all pallets.
    /// </summary>
    internal async Task<object> Read(string kind, int palletId, BrivoVel.Application.PalletReportFilter filter, CancellationToken ct)
    {
        var mode = BrivoVel.Application.PalletReports.Mode(kind);
        // Returns before Access runs, so demo responses need neither a signed-in user nor a
        // database.
        if (Demo) return new { Mode = mode, Rows = Array.Empty<object>(), Scope = "demo", Demo = true };
        var context = await Access(kind, ct); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new PalletReportStore(c, context, _settings.CommandTimeoutSeconds);
        var rows = kind switch { "status" => await store.Status(ct), "movements" => await store.Movements(palletId, ct), _ => await store.CustomerStock(filter, ct) };
        // Replaces the raw month and quarter numbers with the display columns Ay and Quarter named
        // in PivotFields. For example, AyNo 3 becomes "03-Mart" and CeyrekNo 2 becomes
        // "2.Quarter". A month outside 1..12 gives an empty string. The raw columns are then
        // removed so they never reach the client.
        if (kind == "customer-stock") foreach (var row in rows)
        {
            var m = Convert.ToInt32(row["AyNo"] ?? 0);
            row["Ay"] = m is >= 1 and <= 12 ? m.ToString("00") + "-" + new System.Globalization.CultureInfo("tr-TR").DateTimeFormat.GetMonthName(m) : "";
            row["Quarter"] = row["CeyrekNo"] + ".Quarter"; row.Remove("AyNo"); row.Remove("CeyrekNo");
        }
        // Each row goes through Wire, so decimal values leave as invariant-culture strings.
        return new { Mode = mode, Rows = rows.Select(PalletReportStore.Wire), Scope, Demo = false };
    }
    /// <summary>
    /// Layouts are keyed by user id, company id and the fixed report key "pallet-customer-stock".
    /// The caller supplies the system connection.
    /// </summary>
    private WebPivotLayoutStore LayoutStore(Microsoft.Data.SqlClient.SqlConnection c) => new(c, _settings.CommandTimeoutSeconds, _menu.AktifKullanici.Id, _menu.AktifSirket.Id, _menu.AktifKullanici.DisplayName, "pallet-customer-stock");
    /// <summary>
    /// In demo mode this gives a 409. Otherwise it needs movements access plus the "Oku" permission
    /// on "8-2-1" before the voucher is opened.
    /// </summary>
    internal async Task<object> Inspect(int id, CancellationToken ct)
    {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda incelenecek palet fişi bulunmuyor.", 409);
        var context = await Access("movements", ct);
        if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "8-2-1")) throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new PalletVoucherReadStore(c, context, _settings.CommandTimeoutSeconds).Open(id, ct);
    }
    /// <summary>
    /// Saved web layouts live in the system database, while LegacyLayouts lists rows from the
    /// company database.
    /// </summary>
    internal async Task<object> Layouts(CancellationToken ct)
    {
        await Access("customer-stock", ct); using var c = _menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Rows = await LayoutStore(c).List(ct) };
    }
    /// <summary>
    /// Lists only ReportsPivotLayout rows with Modul=27 and Tur=2; the same filter guards Legacy.
    /// </summary>
    internal async Task<object> LegacyLayouts(CancellationToken ct)
    {
        await Access("customer-stock", ct); using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        const string sql = "SELECT ID Id,Adi Name,KayitTarihi Created,DuzenlemeTarihi Updated FROM dbo.ReportsPivotLayout WHERE Modul=27 AND Tur=2 ORDER BY Adi,ID";
        return new { Rows = await SqlRowReader.Read(c, null, sql, _settings.CommandTimeoutSeconds, ct) };
    }
    /// <summary>
    /// Rejects a blob that is missing or larger than 2,000,000 bytes with a 400. StreamReader picks
    /// the text encoding from a byte order mark and falls back to UTF-8. The XML is then parsed
    /// against the allowed pivot fields.
    /// </summary>
    internal async Task<object> Legacy(int id, string scope, CancellationToken ct)
    {
        await Access("customer-stock", ct);
        if (scope != Scope) throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=27 AND Tur=2", _settings.CommandTimeoutSeconds, ct, ("@id", id));
        var row = rows.SingleOrDefault();
        var raw = row?.GetValueOrDefault("Desing") as byte[];
        if (raw == null || raw.Length > 2000000) throw new BrivoVel.Application.CardRuleException("ERP palet pivot düzeni bulunamadı veya çok büyük.", 400);
        using var stream = new MemoryStream(raw); using var reader = new StreamReader(stream, true); var xml = await reader.ReadToEndAsync(ct);
        return DynamicSalesService.ParseXml(xml, PivotFields.ToHashSet());
    }
    /// <summary>
    /// Parses posted XML the same way as Legacy but needs no scope and stores nothing.
    /// </summary>
    internal async Task<object> Import(PivotXmlImport input, CancellationToken ct) { await Access("customer-stock", ct); return DynamicSalesService.ParseXml(input.Xml, PivotFields.ToHashSet()); }
    /// <summary>
    /// The checks run in this order: access, scope, layout fields against PivotFields, then a
    /// non-blank name of at most 200 characters with non-negative Id and Revision. Nothing is
    /// written until all of them pass. The response carries the Id and Revision returned by the
    /// store.
    /// </summary>
    internal async Task<object> SaveLayout(PivotLayoutSave input, CancellationToken ct)
    {
        await Access("customer-stock", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        PivotLayoutRules.Validate(input.Layout, PivotFields.ToHashSet());
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 200 || input.Id < 0 || input.Revision < 0) throw new BrivoVel.Application.CardRuleException("Pivot düzeni geçersiz.", 400);
        using var c = _menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var result = await LayoutStore(c).Save(input, ct); return new { Id = result.Item1, Revision = result.Item2 };
    }
    /// <summary>
    /// Both Id and Revision must be positive, and the revision is passed to the store together with
    /// the id.
    /// </summary>
    internal async Task<object> DeleteLayout(PivotLayoutDelete input, CancellationToken ct)
    {
        await Access("customer-stock", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        if (input.Id <= 0 || input.Revision <= 0) throw new BrivoVel.Application.CardRuleException("Silinecek pivot düzenini seçin.", 400);
        using var c = _menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); await LayoutStore(c).Delete(input, ct);
        return new { Deleted = true };
    }
    /// <summary>
    /// These are the only field names a pivot layout may reference. They match the customer-stock
    /// columns after Read has renamed AyNo and CeyrekNo, and the row id is deliberately left out.
    /// </summary>
    internal static readonly string[] PivotFields = { "CariKodu", "CariAdi", "Il", "Ilce", "CariOzelkod1", "CariOzelkod2", "CariOzelkod3", "CariOzelkod4", "CariOzelkod5", "CariGrup", "CariAltGrup", "Aciklama", "Tarih", "Ay", "Quarter", "FisNo", "BelgeNo", "PaletAdi", "PaletKodu", "Turu", "AnaMiktar", "Brut" };
}

internal static class PalletReportEndpoints
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // ASP.NET Core routing ranks literal segments above parameters, so /layouts and /legacy
        // reach their own handlers instead of this one. Here palletId comes from the query string,
        // and the filter is always disabled.
        app.MapGet("/api/pallet-reports/{kind}", async (string kind, int? palletId, PalletReportService s, CancellationToken ct) => await Result(() => s.Read(kind, palletId ?? 0, new BrivoVel.Application.PalletReportFilter(false, null, null, ""), ct)));
        app.MapPost("/api/pallet-reports/customer-stock", async (BrivoVel.Application.PalletReportFilter f, PalletReportService s, CancellationToken ct) => await Result(() => s.Read("customer-stock", 0, f, ct)));
        app.MapGet("/api/pallet-reports/layouts", async (PalletReportService s, CancellationToken ct) => await Result(() => s.Layouts(ct)));
        app.MapPost("/api/pallet-reports/layouts", async (PivotLayoutSave f, PalletReportService s, CancellationToken ct) => await Result(() => s.SaveLayout(f, ct)));
        app.MapPost("/api/pallet-reports/layouts/delete", async (PivotLayoutDelete f, PalletReportService s, CancellationToken ct) => await Result(() => s.DeleteLayout(f, ct)));
        app.MapGet("/api/pallet-reports/legacy", async (PalletReportService s, CancellationToken ct) => await Result(() => s.LegacyLayouts(ct)));
        // The scope must be sent as a query-string value and is compared exactly with the
        // service's Scope.
        app.MapGet("/api/pallet-reports/legacy/{id:int}", async (int id, string scope, PalletReportService s, CancellationToken ct) => await Result(() => s.Legacy(id, scope, ct)));
        app.MapPost("/api/pallet-reports/import", async (PivotXmlImport f, PalletReportService s, CancellationToken ct) => await Result(() => s.Import(f, ct)));
        app.MapGet("/api/pallet-reports/vouchers/{id:int}", async (int id, PalletReportService s, CancellationToken ct) => await Result(() => s.Inspect(id, ct)));
    }
    /// <summary>
    /// A CardRuleException keeps its own status code. Overflow and a missing company selection give
    /// 409, and access denial gives 403. An SqlException gives 503 with only its error number, and
    /// any other exception propagates unchanged.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (BrivoVel.Application.CardRuleException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: e.Message); }
        catch (OverflowException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Palet raporu sayısal alan hassasiyetini aşıyor. Kısmi sonuç üretilmedi."); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Palet raporu veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "Palet raporu tamamlanamadı (SQL " + e.Number + "). Kısmi sonuç üretilmedi."); }
    }
}
