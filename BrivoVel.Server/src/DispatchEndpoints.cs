/*
 * Registers the HTTP routes for dispatch documents. Editor lookups, opening, pricing, numbering,
 * calculation, saving, billing and carrier commands go to InvoiceEditorService, while the list,
 * details, electronic view and record-history reads go to SqlDispatchReader. Almost every handler
 * passes its call to the shared Result helper, which awaits the task, returns the value as JSON or
 * through a custom renderer, and turns known exceptions into error responses. Several read routes
 * set Cache-Control no-store before the call, and the routes that return stored HTML also add a
 * sandboxing Content-Security-Policy.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class DispatchEndpoints
{
    /// <summary>
    /// The services, reader and HttpResponse are supplied per request by minimal-API binding, and
    /// each CancellationToken is the request-aborted token. Non-nullable query parameters such as
    /// type, materialId or date are required, so omitting one fails binding with 400 before the
    /// service runs.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/dispatch-editor/{kind}/permissions", (string kind, InvoiceEditorService service, CancellationToken ct) =>
            Result(() => service.DispatchPermissions(kind, ct)));
        // The {id:int} and {fileId:int} constraints mean non-numeric segments do not match this
        // route. The bytes are sent as octet-stream with the stored file name as the download
        // name, and nosniff stops the browser from guessing another content type.
        app.MapGet("/api/dispatches/{kind}/{id:int}/attachments/{fileId:int}", (string kind, int id, int fileId,
            HttpResponse response, InvoiceEditorService service, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            response.Headers.XContentTypeOptions = "nosniff";
            return Result(() => service.DispatchAttachment(kind, id, fileId, ct), f => Results.File(
                f.Bytes, "application/octet-stream", f.FileName));
        });
        // The expression automatic != false treats both an omitted flag and true as true. Only an
        // explicit ?automatic=false passes false.
        app.MapGet("/api/dispatch-editor/{kind}/customer-header", (string kind, int customerId, bool? automatic,
            InvoiceEditorService service, CancellationToken ct) => Result(() => service.CustomerHeader(kind,
                customerId, automatic != false, ct, DispatchDocumentTypes.Program(kind))));
        // The inspect and copy flags are false unless given as true, and convertType becomes 0
        // when omitted.
        app.MapGet("/api/dispatch-editor/{kind}/open", (string kind, int id, int type, bool? inspect, bool? copy,
            int? convertType, HttpResponse response, InvoiceEditorService service, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => service.DispatchOpen(kind, id, type, inspect == true, copy == true, ct, convertType ?? 0));
        });
        app.MapGet("/api/dispatch-editor/{kind}/lots", (string kind, int type, int materialId, string? search,
            InvoiceEditorService service, CancellationToken ct) => Result(()
            => service.Lots(kind, type, materialId, search, ct)));
        app.MapGet("/api/dispatch-editor/{kind}/materials", (string kind, string? search, InvoiceEditorService service, CancellationToken ct)
            => Result(() => service.Materials(kind, search, ct, DispatchDocumentTypes.Program(kind))));
        app.MapGet("/api/dispatch-editor/{kind}/customers", (string kind, string? search, InvoiceEditorService service, CancellationToken ct)
            => Result(() => service.Customers(kind, search, ct, DispatchDocumentTypes.Program(kind))));
        app.MapGet("/api/dispatch-editor/{kind}/price", (string kind, int type, int materialId, int customerId,
            DateTime date, int sequence, InvoiceEditorService service, CancellationToken ct) => Result(()
            => service.DispatchPrice(kind, type, materialId, customerId, date, sequence, ct)));
        app.MapGet("/api/dispatch-editor/{kind}/numbering", (string kind, int type, int customerId, string? department,
            InvoiceEditorService service, CancellationToken ct) => Result(()
            => service.DispatchNumbering(kind, type, customerId, department, ct)));
        // Both ids are optional and default to 0, so the service can be called with no carrier or
        // driver selected.
        app.MapGet("/api/dispatch-editor/{kind}/transport", (string kind, int? carrierId, int? driverId,
            InvoiceEditorService service, CancellationToken ct) => Result(() => service.TransportLookups(kind,
                carrierId ?? 0, driverId ?? 0, ct, DispatchDocumentTypes.Program(kind))));
        // The DispatchEditInput body is bound from JSON. Calculate and save take the same input
        // shape and differ only in the service method they call.
        app.MapPost("/api/dispatch-editor/calculate", (DispatchEditInput input,
            InvoiceEditorService service, CancellationToken ct) => Result(()
            => service.DispatchCalculate(input, ct)));
        app.MapPost("/api/dispatch-editor/save", (DispatchEditInput input,
            InvoiceEditorService service, CancellationToken ct) => Result(()
            => service.DispatchSave(input, ct)));
        // Billing-plan and billing-draft both forward only input.Ids and the route kind. What
        // distinguishes them is the service method they call.
        app.MapPost("/api/dispatches/{kind}/billing-plan", (string kind, DispatchBillingPreviewInput input,
            InvoiceEditorService service, CancellationToken ct) => Result(() => service.DispatchBatchDraft(
                kind, input.Ids, ct)));
        app.MapPost("/api/dispatches/billing-batch", (DispatchBatchInput input,
            InvoiceEditorService service, CancellationToken ct) => Result(() => service.SaveDispatchBatch(
                input, ct)));
        app.MapPost("/api/dispatches/{kind}/billing-draft", (string kind, DispatchBillingPreviewInput input,
            InvoiceEditorService service, CancellationToken ct) => Result(() => service.DispatchBillingDraft(
                kind, input.Ids, ct)));
        // The action segment is forwarded as a free string, so any checks on which actions exist
        // happen in DispatchAction.
        app.MapPost("/api/dispatches/{kind}/{id:int}/commands/{action}", (string kind, int id,
            string action, DispatchCommandInput input, InvoiceEditorService service, CancellationToken ct)
            => Result(() => service.DispatchAction(kind, id, action, input, ct)));
        app.MapPost("/api/dispatches/{kind}/carrier-draft", (string kind, DispatchBillingPreviewInput input, InvoiceEditorService service, CancellationToken ct) => Result(() => service.DispatchCarrierDraft(kind, input.Ids, ct)));
        app.MapPost("/api/dispatches/{kind}/carrier", (string kind,
            DispatchCarrierInput input, InvoiceEditorService service, CancellationToken ct)
            => Result(() => service.DispatchCarrierSave(kind, input, ct)));
        // This route does not use Result. Only ArgumentException from DispatchScreen.Get is turned
        // into a 400 ApiMessage; any other exception is left to the framework.
        app.MapGet("/api/screens/dispatches/{kind}", (string kind) => {
            try { return Results.Ok(DispatchScreen.Get(kind)); }
            catch (ArgumentException exception) { return Results.BadRequest(new ApiMessage<string>(exception.Message)); }
        });
        // [AsParameters] binds each property of InvoiceRequest separately from the request, so
        // list filters and paging arrive as query-string values.
        app.MapGet("/api/dispatches/{kind}", (string kind, [AsParameters] InvoiceRequest request,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => reader.Read(kind, request, ct));
        });
        app.MapGet("/api/dispatches/{kind}/{id:int}/details", (string kind, int id,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => reader.Details(kind, id, ct));
        });
        app.MapGet("/api/dispatches/{kind}/{id:int}/electronic", (string kind, int id,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The policy loads no scripts or external resources. It allows only inline styles and
            // data: images, lets the page be framed only by the same origin, and applies sandbox
            // restrictions to the returned document.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return Result(() => reader.ElectronicView(kind, id, ct), html => Results.Content(html, "text/html; charset=utf-8"));
        });
        // The page number defaults to 1 when the query omits it, and the search text is passed
        // through as given, including null.
        app.MapGet("/api/dispatches/{kind}/{id:int}/record-info", (string kind, int id, int? page, string? search,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => reader.RecordInfo(kind, id, page ?? 1, search, ct));
        });
        app.MapGet("/api/dispatches/{kind}/{id:int}/record-info/{logId:int}", (string kind, int id, int logId,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => reader.RecordDetail(kind, id, logId, ct));
        });
        // This route makes the same RecordDetail call as the JSON detail route but renders only
        // data.Html as a page. When that field is null, a fixed message is sent as the HTML body
        // instead.
        app.MapGet("/api/dispatches/{kind}/{id:int}/record-info/{logId:int}/html", async (string kind, int id, int logId,
            HttpResponse response, SqlDispatchReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return await Result(() => reader.RecordDetail(kind, id, logId, ct),
                data => Results.Content(data.Html ?? "Önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8"));
        });
    }
    /// <summary>
    /// Turns a service call into an IResult. Catch clauses are tried in order: DispatchBatchFailure
    /// comes first and takes its status from an inner CardRuleException, else 403 for an inner
    /// ErpAccessDeniedException, else 400. It also adds a groupIndex extension so the client can
    /// tell which billing group failed. Malformed XML maps to 409, a missing company selection maps
    /// to 409, and a SqlException maps to 503 with its error number. Exceptions not listed here
    /// propagate.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> read, Func<T, IResult>? render = null)
    {
        // With no renderer the value is returned as 200 JSON. Otherwise the renderer builds the
        // response, for example a file download or text/html content.
        try { var value = await read(); return render is null ? Results.Ok(value) : render(value); }
        catch (DispatchBatchFailure ex)
        { var rule = ex.InnerException as CardRuleException; return Results.Problem(
            statusCode: rule?.Status ?? (ex.InnerException is ErpAccessDeniedException ? 403 : 400),
            detail: ex.Message, extensions: new Dictionary<string, object?> { ["groupIndex"] = ex.Group }); }
        catch (ArgumentException exception) { return Results.BadRequest(new ApiMessage<string>(exception.Message)); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (System.Xml.XmlException) { return Results.Problem(statusCode: 409,
            detail: "e-İrsaliye XML arşivi geçersiz."); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403,
            detail: "İrsaliye veya şirket kapsamı için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"İrsaliye bilgileri okunamadı (SQL {ex.Number}).", instance: null, type: null); }
    }
}
