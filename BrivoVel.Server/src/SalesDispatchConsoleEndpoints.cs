/*
 * Maps two sales dispatch console routes onto the service: a GET for options and a POST whose
 * filter body produces the report. Both routes run through one wrapper that awaits the service
 * call and turns its known exceptions into HTTP responses.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SalesDispatchConsoleEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sales-dispatch-console/options", (SalesDispatchConsoleService s, CancellationToken ct)
            => Result(() => s.Options(ct)));
        app.MapPost("/api/sales-dispatch-console", (SalesDispatchConsoleFilter f, SalesDispatchConsoleService s, CancellationToken ct)
            => Result(() => s.Report(f, ct)));
    }
    /// <summary>
    /// Success returns 200 with the object. An ArgumentException gives 400 with its message, and a
    /// CardRuleException uses its own status. Access denied gives 403, a missing company gives 409,
    /// and SQL failures give 503 with the SQL error number. Any other exception propagates
    /// unchanged.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(
            title: "Satış Sevkiyat Konsolu veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(
            title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        { return Results.Problem(title: $"Satış Sevkiyat Konsolu okunamadı (SQL {ex.Number}). Kısmi rapor üretilmedi.", statusCode: 503); }
    }
}
