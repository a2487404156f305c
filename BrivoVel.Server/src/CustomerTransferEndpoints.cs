/*
 * Maps preview and execute endpoints for customer movement transfer. Both accept the same request
 * body and call CustomerTransferService.Run, differing only in the execute flag. Result sends a
 * successful result as 200 and converts known exceptions into problem responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CustomerTransferEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/customer-transfer/preview", (
            CustomerTransferRequest input,
            CustomerTransferService service,
            CancellationToken ct) => Result(() => service.Run(input, false, ct)));
        app.MapPost("/api/customer-transfer/execute", (
            CustomerTransferRequest input,
            CustomerTransferService service,
            CancellationToken ct) => Result(() => service.Run(input, true, ct)));
    }

    /// <summary>
    /// Access denial returns a message saying transfer needs administrator rights, and SQL failures
    /// include the SQL error number in the title. Other exceptions propagate.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Cari hareket aktarımı yalnız yönetici yetkisiyle yapılabilir.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException e) { return Results.Problem(title: $"Aktarım tamamlanamadı; değişiklikler uygulanmadı (SQL {e.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
