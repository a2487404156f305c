/*
 * Exposes the customer open-accounts screen over HTTP: two GET routes for option lists and
 * customer search, and a POST route that builds the report from a filter body. Every handler runs
 * through Result, which answers 200 with the action's value. Known exception types become problem
 * responses. Any other exception is left uncaught.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class CustomerOpenAccountsEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-open-accounts/options", async (string mode, CustomerOpenAccountsService s, CancellationToken ct) => await Result(() => s.Options(mode, ct)));
        app.MapGet("/api/customer-open-accounts/customers", async (string mode, string? search, CustomerOpenAccountsService s, CancellationToken ct) => await Result(() => s.Customers(mode, search, ct)));
        // Read and Present run inside one wrapped action, so a failure in either becomes a problem
        // response.
        app.MapPost("/api/customer-open-accounts/report", async (CustomerOpenAccountsFilter f, CustomerOpenAccountsService s, CancellationToken ct) => await Result(async () =>
        {
            var snapshot = await s.Read(f, ct);
            return CustomerOpenAccountsService.Present(snapshot);
        }));
    }

    /// <summary>
    /// Status mapping: argument errors give 400, card-rule errors carry their own status, access
    /// denial gives 403, missing company selection gives 409 and SQL errors give 503 with the SQL
    /// error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Rapor, cari veya tutarsal alan yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Kapanmamış hesap raporu okunamadı (SQL {ex.Number}); kısmi çıktı üretilmedi."); }
    }
}
