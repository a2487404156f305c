/*
 * Serves the stock expiry report over three HTTP endpoints. StockExpiryService chooses between
 * demo responses and real ones; real ones resolve the caller's customer access first and then
 * delegate to StockExpiryStore. The endpoint wrapper maps known exceptions to HTTP status codes.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockExpiryService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, StockExpiryStore store)
{
    private readonly FormMenu _menu = menu;
    private readonly ErpIdentityService _identities = identities;
    private readonly ErpDatabaseSettings _settings = settings;
    private readonly IConfiguration _config = config;
    private readonly StockExpiryStore _store = store;

    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        // Loading the menu must come first, because AktifKullanici and SirketNo are read right
        // after.
        await _menu.YukleAsync(ct);
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, "1-2-15");
        if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "1-1-1")) throw new ErpAccessDeniedException();
        // More than 500 customer codes or 500 departments rejects the request with 409 instead of
        // building an oversized scope.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new CardRuleException("SKT raporu yetki kapsamı sınırını aşıyor.", 409);
        return access;
    }
    /// <summary>
    /// The kind "integer" is reported as "number"; MalzemeAdi and Cari get width 270 and every
    /// other column 155.
    /// </summary>
    private static object[] Columns() => StockExpiryRules.Columns.Select(c => new { key = c.Key, label = c.Label, type = c.Kind == "integer" ? "number" : c.Kind, width = c.Key is "MalzemeAdi" or "Cari" ? 270 : 155, sortable = true, filterable = true }).ToArray();
    /// <summary>
    /// In demo mode neither Access nor the store is called, and the lookups are empty.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) => Demo ? new { columns = Columns(), lookups = new { warehouses = Array.Empty<object>(), groups = Array.Empty<object>(), date = DateOnly.FromDateTime(DateTime.Today) }, demo = true, message = "Örnek ortamda gerçek SKT raporu üretilmez." } : new { columns = Columns(), lookups = await _store.Options(await Access(ct), ct), demo = false, message = "FIFO SKT / Miad Durumu · Rapor salt okunurdur." };
    internal async Task<object> Lookup(string search, CancellationToken ct, bool exact = false) => Demo ? new { items = Array.Empty<object>(), total = 0, hasMore = false } : await _store.Lookup(search, await Access(ct), ct, exact);
    internal async Task<object> Report(StockExpiryFilter f, CancellationToken ct)
    {
        // Validation runs before the demo check, so filter errors surface even in demo mode.
        StockExpiryRules.Validate(f);
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek SKT raporu üretilemez.", 409);
        var result = await _store.Report(f, await Access(ct), ct);
        // The filter is echoed back, and limit is always false in this response.
        return new { rows = result.Items, returned = result.Items.Count, expired = result.Expired, approaching = result.Approaching, remaining = result.Remaining, filters = f, limit = false };
    }
}

internal static class StockExpiryEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/stock-expiry/options", (StockExpiryService s, CancellationToken ct) => Result(() => s.Options(ct)));
        // A missing search becomes an empty string; exact is true only when explicitly sent as
        // true.
        app.MapGet("/api/stock-expiry/materials", (string? search, bool? exact, StockExpiryService s, CancellationToken ct) => Result(() => s.Lookup(search ?? "", ct, exact == true)));
        app.MapPost("/api/stock-expiry", (StockExpiryFilter input, StockExpiryService s, CancellationToken ct) => Result(() => s.Report(input, ct)));
    }
    /// <summary>
    /// Success returns 200. ArgumentException maps to 400, CardRuleException to its own status,
    /// access denial to 403, a missing company selection to 409, and SQL errors to 503 with the
    /// error number. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "SKT raporu, malzeme veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, detail: $"SKT raporu okunamadı (SQL {ex.Number}). Kısmi rapor oluşturulmadı."); }
    }
}
