/*
 * Exposes the MRP HTTP API by forwarding each route's path values and body to one MrpService
 * method, wrapped in Result. Result serializes the returned object as JSON with the
 * ErpDecimalJson.Api settings, or turns a known exception into a problem response. The two work
 * routes call the same service method and differ only in the preview flag.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class MrpEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/mrp/{mode}", (string mode, MrpService s, CancellationToken ct) => Result(() => s.Definition(mode, ct)));
        app.MapPost("/api/mrp/{mode}/read", (string mode, MrpQuery q, MrpService s, CancellationToken ct) => Result(() => s.Read(mode, q, ct)));
        // A missing search query value is passed on as an empty string, so the store never
        // receives null.
        app.MapGet("/api/mrp/{mode}/lookup/{kind}", (string mode, string kind, string? search, MrpService s, CancellationToken ct) => Result(() => s.Lookup(mode, kind, search ?? "", ct)));
        app.MapPost("/api/mrp/{mode}/save", (string mode, MrpSave input, MrpService s, CancellationToken ct) => Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/mrp/{mode}/command", (string mode, MrpCommand input, MrpService s, CancellationToken ct) => Result(() => s.Command(mode, input, ct)));
        // These fixed plans paths pass preview as true or false, which decides whether Work
        // demands an extra permission and is forwarded to the store.
        app.MapPost("/api/mrp/plans/work-preview", (MrpWork input, MrpService s, CancellationToken ct) => Result(() => s.Work(input, true, ct)));
        app.MapPost("/api/mrp/plans/work", (MrpWork input, MrpService s, CancellationToken ct) => Result(() => s.Work(input, false, ct)));
    }
    /// <summary>
    /// Maps failures to status codes. CardRuleException keeps its own status, and ArgumentException
    /// becomes 400, which covers an unknown mode rejected by MrpService.Program. The other mappings
    /// are overflow to 400, access denied to 403, missing company selection to 409, and
    /// SqlException to 503 with the SQL error number in the detail. Any other exception is not
    /// caught here.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (OverflowException) { return Results.Problem(statusCode: 400, detail: "Sayısal değer ERP aralığını aşıyor."); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "MRP işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Web App · MRP işlemi tamamlanamadı (SQL {ex.Number})."); }
    }
}
