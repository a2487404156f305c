/*
 * Serves the sales report endpoints. Every call first runs Demand, which checks report rights for
 * the mode, resolves the current ERP user and its customer access, and reads whether price and
 * amount fields are closed for that user. The call then hands the resulting access to a fresh
 * SalesReportsStore. Options gives the client a scope token and default date ranges. Report and
 * Visit require that token back, so a changed user or company session is rejected. Map registers
 * the routes, and Result turns known exceptions into HTTP problem responses.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalesReportsService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _configuration;
    public SalesReportsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration) { _menu = menu; _identities = identities; _settings = settings; _configuration = configuration; }
    /// <summary>
    /// Demo mode is on when the database settings are not configured or Platform:ForceDemo is true,
    /// and Demand then rejects every request with 409.
    /// </summary>
    private bool Demo => !_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Combines the active user id and company id, so a token issued before switching user or
    /// company no longer matches.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:sales-reports";

    private async Task<(CustomerAccess Access, bool Cost)> Demand(string mode, CancellationToken ct)
    {
        var code = SalesReportFilters.Code(mode);
        if (Demo) throw new CardRuleException("Bu rapor gerçek şirket bağlantısı gerektirir.", 409);
        // The menu is loaded before the active user id and company number are read below.
        await _menu.YukleAsync(ct);
        var user = await _identities.FindAsync(_menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var access = await _identities.CustomersAsync(user, _menu.SirketNo, ct, code);
        using var system = _menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // Single throws if the user row is missing or duplicated, and that exception is not among
        // those Result maps.
        var row = rows.Single();
        // Amounts are hidden only for non-admin users whose flag is a real true; a NULL column
        // leaves them visible.
        var cost = !user.Admin && row["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool closed && closed;
        // These three modes are refused outright for such users, while the other modes receive the
        // flag to hide amounts instead.
        if (cost && mode is "activity" or "serial" or "prices") throw new ErpAccessDeniedException();
        return (access, cost);
    }
    private SalesReportsStore Store(CustomerAccess access) => new(_menu, _settings, access);
    internal async Task<object> Options(string mode, CancellationToken ct, Func<string>? frameOrigin = null)
    {
        var rights = await Demand(mode, ct);
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time").Date;
        var key = mode == "visits" ? await ErpMapCompanySettings.Read(_menu,_settings,ct) : "";
        // Steps back to Monday, e.g. Sunday (0) gives (0+6)%7=6 days back and Wednesday (3) gives
        // 2.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // Default ranges are the first of the month to today for pending, Monday to Sunday for
        // visits, and one month back to today otherwise; the frame origin callback runs only when
        // a map key exists.
        return new { Scope, From = mode == "pending" ? new DateTime(today.Year, today.Month, 1) : mode == "visits" ? monday : today.AddMonths(-1), To = mode == "visits" ? monday.AddDays(6) : today, CostHidden = rights.Cost, Options = await Store(rights.Access).Options(mode, ct), Map = new { Key = key, Origin = key.Length == 0 ? "" : frameOrigin?.Invoke() ?? "", Enabled = key.Length > 0, Note = key.Length > 0 ? "Google Haritalar" : "Şirketin Google Harita Web Anahtarı tanımlanmamış. Ziyaret verileri ve ayrıntıları kullanılabilir." } };
    }
    internal async Task<object> Report(string mode, SalesReportFilter input, CancellationToken ct)
    {
        // Filters are validated before Demand, so malformed input fails before any database
        // access.
        SalesReportFilters.Validate(mode, input);
        var rights = await Demand(mode, ct);
        // Checked after the rights check, so a stale scope with valid rights yields 409 rather
        // than 403.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Raporu yeniden açın.", 409);
        return await Store(rights.Access).Report(mode, input, rights.Cost, ct);
    }
    internal async Task<object> Visit(int id, string scope, CancellationToken ct)
    {
        var rights = await Demand("visits", ct);
        // A stale scope or non-positive id is reported as access denied, unlike Report's 409.
        if (scope != Scope || id <= 0) throw new ErpAccessDeniedException();
        return await Store(rights.Access).Visit(id, ct);
    }
    internal async Task<object> Lookup(string mode, string kind, string search, CancellationToken ct)
    {
        // Kind and search length are checked before Demand, and the ArgumentException becomes a
        // 400 response.
        if (kind is not ("customers" or "materials" or "categories" or "subcategories" or "groups") || search.Length > 100) throw new ArgumentException("Rehber araması geçersiz.");
        var rights = await Demand(mode, ct);
        return await Store(rights.Access).Lookup(kind, search, ct);
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sales-reports/{mode}/options", (string mode, HttpContext http, SalesReportsService s, WebMapFrameHost frames, CancellationToken ct) => { http.Response.Headers.CacheControl = "no-store"; return Result(() => s.Options(mode, ct, () => frames.ForRequest(http.Request))); });
        app.MapPost("/api/sales-reports/{mode}/report", (string mode, SalesReportFilter input, HttpResponse response, SalesReportsService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return Result(() => s.Report(mode, input, ct)); });
        app.MapGet("/api/sales-reports/{mode}/lookup/{kind}", (string mode, string kind, string? search, HttpResponse response, SalesReportsService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return Result(() => s.Lookup(mode, kind, search ?? "", ct)); });
        // The scope query parameter is required, and only integer ids match this route.
        app.MapGet("/api/sales-reports/visits/{id:int}", (int id, string scope, HttpResponse response, SalesReportsService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return Result(() => s.Visit(id, scope, ct)); });
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Numbers are serialized as JSON strings with web (camelCase) naming.
        try { return Results.Json(await action(), new JsonSerializerOptions(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.WriteAsString }); }
        catch (ArgumentException e) { return Results.BadRequest(new { Message = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Rapor veya kayıt kapsamı için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException e) { return Results.Problem(title: $"Rapor hazırlanamadı (SQL {e.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
