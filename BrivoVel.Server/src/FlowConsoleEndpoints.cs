/*
 * Exposes one POST endpoint that binds the filter and the service, runs the report, and turns its
 * outcome into an HTTP response. Result serializes a success with the ErpDecimalJson.Api options
 * and maps known failures to status codes: ArgumentException to 400, CardRuleException to its own
 * Status, access denial to 403, a missing company selection to 409 and SQL errors to 503. Any
 * other exception is not caught here.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http.HttpResults;
namespace BrivoVel.Server;

internal static class FlowConsoleEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/flow-console", (Application.FlowConsoleFilter filter, FlowConsoleService service, CancellationToken ct) => Result(() => service.Report(filter, ct)));
    }
    /// <summary>
    /// The report runs inside the try, so an exception thrown by the action, including one after an
    /// await, reaches these catches.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException exception) { return TypedResults.BadRequest(new { message = exception.Message }); }
        catch (Application.CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Akışın teklif, sipariş, irsaliye, fatura, cari veya bağlı kasa/banka kayıtları ve tutarsal alanları için inceleme yetkiniz bulunmuyor. Kısmi mali sonuç gösterilmedi.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException exception) { return Results.Problem(title: exception.Number == -2 ? "Seçili akış okunurken zaman aşımı oluştu. Yenile ile tekrar deneyin. Kısmi sonuç gösterilmedi." : "Akış okunamadı (SQL " + exception.Number + "). Kısmi sonuç gösterilmedi.", statusCode: 503); }
    }
}
/// <summary>
/// Carries the visibility flags that FlowConsoleService computes for one request into
/// FlowConsoleStore. If a caller omits the trailing flags, returns stay on their own side and
/// invoice returns, dispatch returns and credit are visible.
/// </summary>
internal sealed record FlowConsoleScope(string Company, CustomerAccess Access, int UserId, bool OwnQuotes, bool OwnOrders, bool HideMobile, bool SalesReturnsInPurchases = false, bool PurchaseReturnsInSales = false, bool InvoiceReturns = true, bool DispatchReturns = true, bool Credit = true);
