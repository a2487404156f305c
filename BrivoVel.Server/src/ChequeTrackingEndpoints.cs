/*
 * Exposes the cheque tracking HTTP endpoints: options and filtered results per mode, plus a
 * command and a parts lookup for partial notes. Each handler delegates to ChequeWorkspaceService
 * and passes the call through Result, which turns known exceptions into HTTP responses.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

internal static class ChequeTrackingEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/cheque-tracking/{mode}/options", async (string mode, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.TrackingOptions(mode, ct)));
        app.MapPost("/api/cheque-tracking/{mode}", async (string mode, ChequeTrackingFilter filter, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Tracking(mode, filter, ct)));
        app.MapPost("/api/cheque-tracking/partial-notes/command", async (ChequeTrackingCommand input, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.TrackingCommand(input, ct)));
        // The int constraint means a non-numeric id matches no route and gets 404 before the
        // service runs.
        app.MapGet("/api/cheque-tracking/partial-notes/{id:int}/parts", async (int id, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.TrackingParts(id, ct)));
    }
    /// <summary>
    /// A successful call returns 200 with the service's object. Argument and overflow errors become
    /// 400, rule errors use their own status, denied access 403, a missing company 409, and SQL
    /// failures 503 with the SQL error number. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Çek/senet işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Hesaplama sayısal sınırı aşıyor." }); }
        catch (SqlException ex) { return Results.Problem(title: $"Çek/senet işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.", statusCode: 503); }
    }
}
