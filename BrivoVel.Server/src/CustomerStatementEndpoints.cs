/*
 * Exposes two HTTP endpoints for customer statements: a GET returns selection options for an
 * optional customer id, and a POST reads a statement for a posted filter. Both call
 * CustomerStatementService through Respond, which sends a successful result as 200 and maps the
 * service's known exceptions to status codes.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Application;
using BrivoVel.Server;

internal static class CustomerStatementEndpoints
{
    internal static void MapCustomerStatements(this WebApplication app)
    {
        app.MapGet("/api/customer-statements/options", async (
            int? customerId,
            CustomerStatementService service,
            CancellationToken ct) => await Respond(() => service.Options(customerId, ct)));
        app.MapPost("/api/customer-statements/read", async (
            CustomerStatementFilter input,
            CustomerStatementService service,
            CancellationToken ct) => await Respond(() => service.Read(input, ct)));
    }

    /// <summary>
    /// ArgumentException becomes 400 with its message, and CardRuleException uses its own status.
    /// Access denial becomes 403, a missing company 409, and any SqlException 503 with a fixed
    /// title. Other exceptions propagate.
    /// </summary>
    private static async Task<IResult> Respond(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException a) { return Results.BadRequest(new { error = a.Message }); }
        catch (CardRuleException r) { return Results.Json(new { error = r.Message }, statusCode: r.Status); }
        catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException) { return Results.Problem(title: "Cari ekstresi okunamadı; şirket bağlantısını ve şemayı kontrol edin.", statusCode: 503); }
    }
}
