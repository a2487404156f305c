/*
 * Serves a read-only stock cost report through three HTTP endpoints: column and filter options,
 * the report itself, and funding repricing. Each service method first checks demo mode and then
 * asks StockStatusService for access under the "1-3-16" key. If that access check's denial flag is
 * set, the method refuses. Only then does it delegate to StockCostStore or StockCostRules. The
 * endpoint wrapper turns the exceptions these calls raise into HTTP results.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockCostService(ErpDatabaseSettings settings, IConfiguration config, StockStatusService stock, StockCostStore store)
{
    private ErpDatabaseSettings _settings = settings;
    private IConfiguration _config = config;
    private StockStatusService _stock = stock;
    private StockCostStore _store = store;
    /// <summary>
    /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is true; a
    /// missing setting reads as false.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Fields and titles are paired by index. "Tarih" is a date column. In preview, index 3 and
    /// above are numbers; in the full list every index except 0, 1, 3 and 4 is a number, so index 2
    /// is numeric and index 3 is text.
    /// </summary>
    private static object[] Columns(bool preview = false) => [.. (preview ? StockCostRules.PreviewFields : StockCostRules.Fields).Select((f, i) => new { field = f, title = (preview ? StockCostRules.PreviewTitles : StockCostRules.Titles)[i], type = f == "Tarih" ? "date" : (preview ? i >= 3 : !new[] { 0, 1, 3, 4 }.Contains(i)) ? "number" : "text", width = f is "MalzemeAdi" or "FisTuru" ? 260 : 165, sortable = true, filterable = true })];
    /// <summary>
    /// Demo mode answers with empty lists and today's date without touching the store; otherwise
    /// the fourth access value becomes defaultMargin.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) { if (Demo) return new { columns = Columns(), previewColumns = Columns(true), data = new { startDate = DateOnly.FromDateTime(DateTime.Today), items = Array.Empty<object>(), clients = Array.Empty<object>(), branches = Array.Empty<object>() }, defaultMargin = 0, demo = true, note = "Örnek ortamda gerçek stok maliyet raporu üretilmez." }; var (a, _, b, m) = await _stock.Access(ct, "1-3-16"); if (b) throw new ErpAccessDeniedException(); return new { columns = Columns(), previewColumns = Columns(true), data = await _store.Options(a, ct), defaultMargin = m, demo = false, note = "Stok ve maliyetler salt okunur olarak hesaplanır." }; }
    /// <summary>
    /// Validation runs before the demo check, so a bad filter yields 400 even in demo mode;
    /// previews are keyed by each row's id as a string.
    /// </summary>
    internal async Task<object> Report(StockCostFilter f, CancellationToken ct) { StockCostRules.Validate(f); if (Demo) throw new CardRuleException("Örnek ortamda gerçek stok maliyet raporu üretilemez.", 409); var (a, _, b, _) = await _stock.Access(ct, "1-3-16"); if (b) throw new ErpAccessDeniedException(); var r = await _store.Report(f, a, ct); return new { rows = r.Select(i => i.Row) , previews = r.ToDictionary(i => Convert.ToString(i.Row["id"])!, i => i.Preview), summary = StockCostRules.Summary(r), total = r.Count, filter = f, note = "Kaynak ERP maliyet ve fonlama hesapları · Salt okunur" }; }
    /// <summary>
    /// Only the access check happens here; the repricing itself is computed by StockCostRules from
    /// the request alone.
    /// </summary>
    internal async Task<object> Reprice(StockCostFundingRequest input, CancellationToken ct) { if (Demo) throw new CardRuleException("Örnek ortamda fonlama hesaplanamaz.", 409); var (_, _, b, _) = await _stock.Access(ct, "1-3-16"); if (b) throw new ErpAccessDeniedException(); return StockCostRules.Reprice(input); }
}

internal static class StockCostEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/stock-cost/options", async (StockCostService s, CancellationToken ct) => await Result(() => s.Options(ct)));
        app.MapPost("/api/stock-cost", async (StockCostFilter f, StockCostService s, CancellationToken ct) => await Result(() => s.Report(f, ct)));
        app.MapPost("/api/stock-cost/funding", async (StockCostFundingRequest f, StockCostService s, CancellationToken ct) => await Result(() => s.Reprice(f, ct)));
    }
    /// <summary>
    /// Any ArgumentException subtype becomes 400, and CardRuleException keeps its own status. SQL
    /// failures become 503 and include the SQL error number. Exception types not listed here
    /// propagate to the caller.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { error = "Hesaplama sayısal aralığı aştı. Faiz oranını ve tutarları kontrol edin." }); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Stok maliyet raporu, malzeme, fiyat veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(statusCode: 503, detail: "Stok maliyet raporu okunamadı (SQL " + e.Number + "). Kısmi rapor oluşturulmadı."); }
    }
}
