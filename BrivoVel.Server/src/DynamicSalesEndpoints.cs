/*
 * Registers matching route sets under /api/dynamic-sales and /api/dynamic-purchases, and each
 * handler sends its call to the DynamicSalesService view returned by For(purchaseMode). Every
 * handler runs through Result, which awaits the service call, passes an IResult through as is,
 * serializes any other value with ErpDecimalJson.Api, and turns known exceptions into error
 * responses.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DynamicSalesEndpoints
{
    internal static void Map(WebApplication app)
    {
        // A foreach variable is fresh on each pass, so each lambda keeps its own purchaseMode:
        // false maps the sales routes and true the purchase routes.
        foreach (var purchaseMode in new[] { false, true })
        {
            var path = purchaseMode ? "/api/dynamic-purchases" : "/api/dynamic-sales";
            app.MapGet(path + "/options", (DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Options(ct)));
            app.MapPost(path + "/report", (DynamicSalesFilter filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Report(filter, ct)));
            app.MapGet(path + "/layouts", (string scope, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Layouts(scope, ct)));
            app.MapPost(path + "/layouts", (PivotLayoutSave filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Save(filter, ct)));
            app.MapPost(path + "/layouts/delete", (PivotLayoutDelete filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Delete(filter, ct)));
            // The int constraint keeps non-numeric ids from matching this route, and scope is
            // bound from the query string.
            app.MapGet(path + "/legacy/{id:int}", (int id, string scope, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Legacy(id, scope, ct)));
            app.MapPost(path + "/chart", (PivotChartRequest filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Chart(filter, ct)));
            app.MapPost(path + "/xls", (PivotWorkbookRequest filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Workbook(filter, ct)));
            app.MapPost(path + "/legacy/delete", (DynamicLegacyCommand filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).DeleteLegacy(filter, ct)));
            app.MapPost(path + "/import", (PivotXmlImport filter, DynamicSalesService service, CancellationToken ct) => Result(() => service.For(purchaseMode).Import(filter, ct)));
        }
    }

    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try
        {
            var result = await action();
            // A service result that is already an IResult is returned untouched, so the service
            // can pick the response type.
            return result as IResult ?? Results.Json(result, ErpDecimalJson.Api);
        }
        catch (ArgumentException exception)
        {
            // This also catches ArgumentException subclasses such as ArgumentNullException.
            return Results.BadRequest(new { error = exception.Message });
        }
        catch (CardRuleException exception)
        {
            return Results.Problem(title: exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            // Access denial returns 403 with a fixed message.
            return Results.Problem(title: "Satış raporu veya şirket için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            // A missing company selection returns 409.
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // SQL Server error 208 is an invalid object name, taken here as a missing layout
            // table; other SQL errors return 503 with their error number.
            return Results.Problem(title: exception.Number == 208
                    ? "Pivot düzen deposu eksik olabilir. SystemDb 015-WebPivotLayout.sql kurulumunu kontrol edin."
                    : $"Dinamik rapor işlemi tamamlanamadı (SQL {exception.Number}). Kısmi rapor üretilmedi.",
                statusCode: 503);
        }
    }
}
