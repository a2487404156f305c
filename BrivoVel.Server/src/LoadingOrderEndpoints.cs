/*
 * Exposes the loading-order API as minimal-API routes under /api/loading-orders. Each route is a
 * thin lambda that takes route, query or body values plus injected services and forwards them to
 * LoadingOrderService. Every handler goes through the shared Result wrapper, which awaits the
 * service call, returns the outcome as JSON and turns known exceptions into problem responses with
 * fixed status codes.
 */
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class LoadingOrderEndpoints
{
    internal static void Map(WebApplication app)
    {
        // When the openOnly query value is absent, the list defaults to open orders only.
        app.MapGet("/api/loading-orders", (bool? openOnly, LoadingOrderService s, CancellationToken ct) => Result(() => s.List(openOnly ?? true, ct)));
        app.MapGet("/api/loading-orders/options", (LoadingOrderService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapGet("/api/loading-orders/{id:int}", (int id, LoadingOrderService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/loading-orders", (LoadingOrderHeader input, LoadingOrderService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/loading-orders/{id:int}/command", (int id, LoadingOrderCommand input, LoadingOrderService s, CancellationToken ct) => Result(() => s.Command(id, input, ct)));
        app.MapPost("/api/loading-orders/candidates", (LoadingCandidateFilter input, LoadingOrderService s, CancellationToken ct) => Result(() => s.Candidates(input, ct)));
        // Billing preview and save also receive the order and invoice editor services from the
        // container and pass them on to the loading order service.
        app.MapPost("/api/loading-orders/{id:int}/billing-preview", (int id, LoadingBillingPreview input, LoadingOrderService s, OrderEditorService orders, InvoiceEditorService invoices, CancellationToken ct) =>
            Result(() => s.BillingPreview(id, input, orders, invoices, ct)));
        app.MapPost("/api/loading-orders/{id:int}/billing", (int id, LoadingBillingSave input, LoadingOrderService s, OrderEditorService orders, InvoiceEditorService invoices, CancellationToken ct) =>
            Result(() => s.BillingSave(id, input, orders, invoices, ct)));
        app.MapGet("/api/loading-orders/{id:int}/reports/{type:int}", (int id, int type, LoadingOrderService s, CancellationToken ct) => Result(() => s.ReportOptions(id, type, ct)));
        app.MapPost("/api/loading-orders/{id:int}/reports/{type:int}", (int id, int type, LoadingReportRequest input, LoadingOrderService s, IReportRenderer renderer, CancellationToken ct) =>
            Result(() => s.ReportOutput(id, type, input, renderer, ct)));
        // The map route passes an empty string and a delegate instead of a frame, so the frame
        // host is consulted for the current request only if the service invokes that delegate.
        app.MapGet("/api/loading-orders/{id:int}/map",
            (int id, HttpContext context, LoadingOrderService s, IErpEditionLicense edition, WebMapFrameHost frames, CancellationToken ct) =>
                Result(() => s.Map(id, edition, "", ct, () => frames.ForRequest(context.Request))));
    }

    /// <summary>
    /// Exceptions other than the types caught below are not handled here and leave the handler
    /// unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            object value = await action();
            // A value that is already an IResult is returned as it is, and anything else is
            // serialized with the ErpDecimalJson.Api options.
            return value as IResult ?? Results.Json(value, ErpDecimalJson.Api);
        }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Yükleme emri, belge veya şirket/bölüm için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (OverflowException) { return Results.Problem(statusCode: 409, detail: "Yükleme emri sayısal hassasiyeti aşıyor. İşlem geri alındı."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, detail: "Yükleme emri işlemi tamamlanamadı (SQL " + ex.Number + "). İşlem geri alındı."); }
    }
}
