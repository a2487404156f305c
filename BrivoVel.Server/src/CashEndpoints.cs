/*
 * Registers the cash module's HTTP routes on the WebApplication and turns each handler's outcome
 * into an HTTP response. Every route hands its bound route, query and body values to a CashService
 * method (most also pass CashSourceRules) through the shared Result wrapper. Result awaits the
 * call, returns an IResult unchanged, wraps any other value in 200 OK, and maps a fixed set of
 * exceptions to status codes. The class holds no state; only the route lambdas decide which
 * arguments reach the service.
 */
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CashEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Document-date is registered through its own helper but uses the same Result wrapper as
        // the routes below.
        MapDocumentDate(app);
        app.MapPost("/api/cash/limit-cancel", (CashBatchSave input, CashService service, CancellationToken ct) => Result(() => service.CancelCashLimit(input, ct)));
        // The page query value defaults to 1 when absent. Cache-Control is set on the response
        // before Result runs, so error responses from the wrapper also carry no-store.
        app.MapGet("/api/cash/{cashId:int}/documents/{id:int}/record-info", async (int cashId, int id, int? page, string? search, HttpResponse response, CashService service, CashSourceRules sources, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return await Result(() => service.RecordInfo(cashId, id, page ?? 1, search, sources, ct)); });
        app.MapGet("/api/cash/{cashId:int}/documents/{id:int}/record-info/{logId:int}", async (int cashId, int id, int logId, HttpResponse response, CashService service, CashSourceRules sources, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return await Result(async () => await service.RecordDetail(cashId, id, logId, sources, ct)); });
        // The stored HTML is served under a restrictive CSP: no scripts or external loads, inline
        // styles only, images only as data URIs, framing only by the same origin, and a sandbox. A
        // null Html falls back to a fixed message. The Content result is an IResult, so Result
        // returns it as-is instead of wrapping it in Ok.
        app.MapGet("/api/cash/{cashId:int}/documents/{id:int}/record-info/{logId:int}/html", async (int cashId, int id, int logId, HttpResponse response, CashService service, CashSourceRules sources, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox"; var result = await Result(async () => { var detail = await service.RecordDetail(cashId, id, logId, sources, ct); return Results.Content(detail.Html ?? "Önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8"); }); return result; });
        app.MapGet("/api/cash/{cashId:int}/quick", (int cashId, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.QuickCatalog(cashId, sources, ct)));
        app.MapPost("/api/cash/quick", (CashDocumentSave input, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.SaveQuick(input, sources, ct)));
        app.MapGet("/api/cash/{cashId:int}/documents/{id:int}/receipt", (int cashId, int id, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.ReceiptReference(cashId, id, sources, ct)));
        // The GET variant passes null as the command, while the POST below passes the request body
        // and takes the customer id from it.
        app.MapGet("/api/cash/{cashId:int}/closing/{customer:int}", (int cashId, int customer, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.QuickClosing(cashId, customer, null, sources, ct)));
        app.MapPost("/api/cash/{cashId:int}/closing", (int cashId, SpecialAccountClosingCommand input, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.QuickClosing(cashId, input.CustomerId, input, sources, ct)));
        // AsParameters binds the CashGridRequest properties from the query string.
        app.MapGet("/api/cash/cards", ([AsParameters] CashGridRequest request, CashService service, CancellationToken ct) => Result(() => service.PagedCards(request, ct)));
        // id and card are not in the route template, so they come from the query string and are
        // required because they are non-nullable.
        app.MapGet("/api/cash/{cashId:int}/delete-preview", (int cashId, int id, bool card, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.DeleteCashPreview(cashId, id, card, sources, ct)));
        app.MapGet("/api/cash/{cashId:int}/state", (int cashId, int id, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.CashState(cashId, id, sources, ct)));
        app.MapGet("/api/cash/{cashId:int}/voucher/{id:int}/pdf", (int cashId, int id, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.PrintCashVoucher(cashId, id, sources, ct)));
        // The command comes from the body and card from the query string.
        app.MapPost("/api/cash/delete", (CashRecordCommand input, bool card, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.DeleteCash(input, card, sources, ct)));
        app.MapPost("/api/cash/command", (CashRecordCommand input, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.CashCommand(input, sources, ct)));
        // copy defaults to false when omitted; the final argument is always false on this route.
        app.MapGet("/api/cash/{cashId:int}/documents/{id:int}", (int cashId, int id, bool? copy, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.OpenDocument(cashId, id, sources, ct, copy ?? false, false)));
        app.MapGet("/api/cash/customers", (string? search, CashService service, CancellationToken ct) => Result(() => service.CashCustomers(search, ct)));
        // currency, date and selling are required query values.
        app.MapGet("/api/cash/{cashId:int}/rate", (int cashId, int currency, DateTime date, bool selling, CashService service, CancellationToken ct) => Result(() => service.CashRate(cashId, currency, date, selling, ct)));
        app.MapPost("/api/cash/documents", (CashDocumentSave input, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.SaveDocument(input, sources, ct)));
        app.MapPost("/api/cash/batch", (CashBatchSave input, CashService service, CashSourceRules sources, CancellationToken ct) => Result(() => service.SaveCashBatch(input, sources, ct)));
        app.MapGet("/api/cash/{cashId:int}/catalog", (int cashId, CashService service, CancellationToken ct) => Result(() => service.DocumentCatalog(cashId, ct)));
        app.MapGet("/api/cash/{cashId:int}/numbers", (int cashId, int type, string? department, CashService service, CancellationToken ct) => Result(() => service.CashNumbers(cashId, type, department, ct)));
        app.MapGet("/api/cash/cards/{id:int}", (int id, CashService service, CancellationToken ct) => Result(() => service.OpenCard(id, ct)));
        app.MapPost("/api/cash/cards", (CashCardSave input, CashService service, CancellationToken ct) => Result(() => service.SaveCard(input, ct)));
        // start and end are optional query values and reach the service as null when omitted.
        app.MapGet("/api/cash/{cashId:int}/movements", (int cashId, DateTime? start, DateTime? end, [AsParameters] CashGridRequest request, CashService service, CancellationToken ct) => Result(() => service.PagedMovements(cashId, start, end, request, ct)));
    }

    /// <summary>
    /// Shared wrapper for every route: each service call runs inside this try block so its
    /// exceptions become HTTP responses. Exceptions not caught here propagate to the framework.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try
        {
            var result = await action();
            // A service that returns null still yields a 200 through Results.Ok.
            return result as IResult ?? Results.Ok(result);
        }
        catch (CashLimitConfirmationException exception)
        {
            // The limit-confirmation case returns 409 with the exception's warnings in the body,
            // serialized with ErpDecimalJson.Api options.
            return Results.Json(new { error = exception.Message, warnings = exception.Warnings }, ErpDecimalJson.Api, statusCode: StatusCodes.Status409Conflict);
        }
        catch (ArgumentException exception)
        {
            // This also catches subclasses of ArgumentException, which all become 400 with the
            // message.
            return Results.BadRequest(new { error = exception.Message });
        }
        catch (CardRuleException exception)
        {
            // The status code comes from the exception itself instead of being fixed here.
            return Results.Problem(title: null, detail: exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            // Access-denied returns 403 with a fixed message, not the exception's own text.
            return Results.Problem(title: null, detail: "Kasa veya işlem için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: null, detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception) when (WebDatabaseErrors.MissingSchema(exception))
        {
            return Results.Problem(title: null, detail: "Veritabanı güncelleme çalıştırınız.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // Any other SQL error becomes 503 and exposes only the SQL error number, not the
            // exception message.
            return Results.Problem(title: null, detail: $"Kasa bilgileri okunamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Binds CashDocumentDateInput from the body and runs the call through Result like the other
    /// routes.
    /// </summary>
    private static void MapDocumentDate(WebApplication app) => app.MapPost("/api/cash/document-date", (CashDocumentDateInput input, CashService service, CancellationToken ct) => Result(() => service.DocumentDate(input, ct)));
}
