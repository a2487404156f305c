/*
 * Maps two GET endpoints that delegate to `CustomerCardService`: one lists customers by an
 * optional search, and one lists quick transactions for a customer id. Each result passes through
 * `Result`, which returns 200 with the value or turns known failures into problem responses.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CustomerQuickTransactionEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-quick-transactions/customers", async (string? search, CustomerCardService service, CancellationToken ct) =>
            await Result(() => service.QuickTransactionCustomers(search, ct)));
        app.MapGet("/api/customer-quick-transactions", async (int id, CustomerCardService service, CancellationToken ct) =>
            await Result(() => service.QuickTransactions(id, ct)));
    }

    /// <summary>
    /// `CardRuleException` keeps its own status, access denial gives 403, a missing company
    /// selection gives 409, and SQL errors give 503. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException)
        { return Results.Problem(title: "Cari yeni işlem yetkiniz bulunmuyor veya kayıt erişim kapsamınız dışında.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (Microsoft.Data.SqlClient.SqlException)
        { return Results.Problem(title: "Cari işlem merkezi okunamadı. Yeniden deneyin.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
