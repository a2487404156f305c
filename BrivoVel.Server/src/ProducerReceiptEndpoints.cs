/*
 * Maps the HTTP endpoints for receipt documents onto ProducerReceiptService. Producer receipts use
 * fixed document type 2, and professional receipts use types 5 and 10 under one route group each.
 * Each handler gets the service and a cancellation token by injection and passes the document type
 * into the service call. The call is wrapped in Result, which returns the outcome as JSON and
 * turns the known exception types into status codes. The calculate, amount-edit and save routes
 * only run when the DocumentType in the body matches the route's type; otherwise they answer 403.
 */
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class ProducerReceiptEndpoints
{
    /// <summary>
    /// Registers the professional groups first, then the producer routes under
    /// /api/producer-receipts. Every producer route passes the literal type 2, though the
    /// argument's position varies between service methods.
    /// </summary>
    internal static void Map(WebApplication app) {
        MapProfessional(app);
        // The type-first methods (Copy, RecordPrint, RecordInfo, RecordDetail, RelatedAccounting,
        // Post, Electronic, DeletePreview, Delete) take the type before the id. Open, Lookup,
        // Numbers, Quote, Rate, CustomerInfo, MaterialInfo, Prices, Calculate, AmountEdit and Save
        // take it last, after the token, so keep each method's own order when editing.
        app.MapGet("/api/producer-receipts/{id:int}/copy", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Copy(2, id, ct)));
        app.MapPost("/api/producer-receipts/{id:int}/print-request", (int id, ReceiptCommand input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordPrint(2, id, input, ct)));
        // A missing page becomes 1 and a missing search becomes an empty string, so the service
        // always receives values.
        app.MapGet("/api/producer-receipts/{id:int}/record-info", (int id, int? page, string? search, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordInfo(2, id, page ?? 1, search ?? "", ct)));
        app.MapGet("/api/producer-receipts/{id:int}/record-info/{logId:int}", (int id, int logId, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordDetail(2, id, logId, ct)));
        app.MapGet("/api/producer-receipts/{id:int}/accounting", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RelatedAccounting(2, id, ct)));
        app.MapPost("/api/producer-receipts/{id:int}/post", (int id, ReceiptCommand input, ProducerReceiptService s, DocumentAccountingCodeService accounting, CancellationToken ct) => Result(() => s.Post(2, id, input, accounting, ct)));
        // The optional receipt id travels in the body and is passed as the final argument, after
        // the cancellation token.
        app.MapPost("/api/producer-receipts/renew-number", (ReceiptNumberRequest input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RenewNumber(2, input.Department, input.Electronic, ct, input.Id)));
        // Merchant takes no document type and has no professional counterpart in the loop below.
        app.MapPost("/api/producer-receipts/{id:int}/merchant", (int id, ReceiptMerchantCommand input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Merchant(id, input, ct)));
        // Year is optional here and goes to a List overload without a type argument, unlike the
        // professional /list route, which requires year.
        app.MapGet("/api/producer-receipts", (int? year, ProducerReceiptService s, CancellationToken ct) => Result(() => s.List(ct, year)));
        app.MapGet("/api/producer-receipts/{id:int}/electronic", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Electronic(2, id, ct)));
        app.MapGet("/api/producer-receipts/{id:int}/delete-preview", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.DeletePreview(2, id, ct)));
        app.MapPost("/api/producer-receipts/{id:int}/delete", (int id, ReceiptCommand input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Delete(2, id, input, ct)));
        // A missing customerId is sent as 0 and a missing inspect flag as false.
        app.MapGet("/api/producer-receipts/{id:int}", (int id, int? customerId, bool? inspect, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Open(id, customerId ?? 0, inspect ?? false, ct, 2)));
        app.MapGet("/api/producer-receipts/lookup/{kind}", (string kind, string? search, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Lookup(kind, search ?? "", ct, 2)));
        // Department is a required query value with no default, so a request without it fails
        // parameter binding before the service is called.
        app.MapGet("/api/producer-receipts/numbers", (string department, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Numbers(department, ct, 2)));
        app.MapGet("/api/producer-receipts/price", (int materialId, int sequence, DateTime date, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Quote(materialId, sequence, date, ct, 2)));
        app.MapGet("/api/producer-receipts/rate", (int currencyId, DateTime date, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Rate(currencyId, date, ct, 2)));
        app.MapGet("/api/producer-receipts/customer/{id:int}", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.CustomerInfo(id, ct, 2)));
        app.MapGet("/api/producer-receipts/material/{id:int}", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.MaterialInfo(id, ct, 2)));
        app.MapPost("/api/producer-receipts/prices", (ProducerReceiptPriceRequest input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Prices(input, ct, 2)));
        // A body whose DocumentType is not 2 throws ErpAccessDeniedException, which Result turns
        // into a 403. A receipt of another type therefore cannot be calculated through this route.
        app.MapPost("/api/producer-receipts/calculate", (ProducerReceiptInput input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.DocumentType == 2 ? s.Calculate(input, ct, 2) : throw new ErpAccessDeniedException()));
        app.MapPost("/api/producer-receipts/amount-edit", (ProducerReceiptAmountEdit input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.Document.DocumentType == 2 ? s.AmountEdit(input, ct, 2) : throw new ErpAccessDeniedException()));
        app.MapPost("/api/producer-receipts/save", (ProducerReceiptInput input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.DocumentType == 2 ? s.Save(input, ct, 2) : throw new ErpAccessDeniedException()));
    }

    /// <summary>
    /// Builds one route group per professional type, each with the same set of endpoints as the
    /// producer routes except merchant.
    /// </summary>
    private static void MapProfessional(WebApplication app) {
        // Each foreach iteration gets its own type variable, so every lambda captures 5 or 10 for
        // its own group rather than the last value.
        foreach (int type in new[] { 5, 10 }) {
            // For example, GET /api/professional-receipts/10/42/copy resolves to s.Copy(10, 42,
            // ct).
            var group = app.MapGroup("/api/professional-receipts/" + type);
            group.MapPost("/renew-number", (ReceiptNumberRequest input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RenewNumber(type, input.Department, input.Electronic, ct, input.Id)));
            group.MapPost("/{id:int}/print-request", (int id, ReceiptCommand input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordPrint(type, id, input, ct)));
            group.MapGet("/{id:int}/copy", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Copy(type, id, ct)));
            group.MapGet("/{id:int}/electronic", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Electronic(type, id, ct)));
            // Year is non-nullable here, so a request without it fails binding, unlike the
            // optional year on the producer list.
            group.MapGet("/list", (int year, ProducerReceiptService s, CancellationToken ct) => Result(() => s.List(type, year, ct)));
            group.MapGet("/{id:int}/record-info", (int id, int? page, string? search, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordInfo(type, id, page ?? 1, search ?? "", ct)));
            group.MapGet("/{id:int}/record-info/{logId:int}", (int id, int logId, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RecordDetail(type, id, logId, ct)));
            group.MapGet("/{id:int}/accounting", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.RelatedAccounting(type, id, ct)));
            group.MapGet("/{id:int}/delete-preview", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.DeletePreview(type, id, ct)));
            group.MapPost("/{id:int}/delete", (int id, ReceiptCommand input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Delete(type, id, input, ct)));
            group.MapPost("/{id:int}/post", (int id, ReceiptCommand input, ProducerReceiptService s, DocumentAccountingCodeService accounting, CancellationToken ct) => Result(() => s.Post(type, id, input, accounting, ct)));
            // Open takes the type as its last argument, matching the producer route's call shape.
            group.MapGet("/{id:int}", (int id, int? customerId, bool? inspect, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Open(id, customerId ?? 0, inspect ?? false, ct, type)));
            group.MapGet("/lookup/{kind}", (string kind, string? search, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Lookup(kind, search ?? "", ct, type)));
            group.MapGet("/numbers", (string department, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Numbers(department, ct, type)));
            group.MapGet("/price", (int materialId, int sequence, DateTime date, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Quote(materialId, sequence, date, ct, type)));
            group.MapGet("/rate", (int currencyId, DateTime date, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Rate(currencyId, date, ct, type)));
            group.MapGet("/customer/{id:int}", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.CustomerInfo(id, ct, type)));
            group.MapGet("/material/{id:int}", (int id, ProducerReceiptService s, CancellationToken ct) => Result(() => s.MaterialInfo(id, ct, type)));
            group.MapPost("/prices", (ProducerReceiptPriceRequest input, ProducerReceiptService s, CancellationToken ct) => Result(() => s.Prices(input, ct, type)));
            // The body's DocumentType is checked against the group's type. Posting a type 5
            // document to the /10/ group is refused with 403 instead of being calculated as type
            // 10.
            group.MapPost("/calculate", (ProducerReceiptInput input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.DocumentType == type ? s.Calculate(input, ct, type) : throw new ErpAccessDeniedException()));
            group.MapPost("/amount-edit", (ProducerReceiptAmountEdit input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.Document.DocumentType == type ? s.AmountEdit(input, ct, type) : throw new ErpAccessDeniedException()));
            group.MapPost("/save", (ProducerReceiptInput input, ProducerReceiptService s, CancellationToken ct) => Result(() => input.DocumentType == type ? s.Save(input, ct, type) : throw new ErpAccessDeniedException()));
        }
    }

    /// <summary>
    /// The action lambdas are not async, so a throw inside the ternary or a synchronous throw from
    /// a service method happens when action() is invoked inside the try and is still caught here.
    /// Any exception type not listed below propagates to the host.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action) {
        // Success is serialized with the ErpDecimalJson.Api options, not the default JSON
        // settings, so decimal output follows those options.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Hesaplanan değer decimal tutar/hassasiyet sınırını aşıyor." }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Makbuz için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, title: "Önce şirket seçin."); }
        catch (SqlException e) { return Results.Problem(statusCode: 503, title: $"Makbuz işlemi tamamlanamadı (SQL {e.Number}). Kayıt işlemi geri alındı."); }
    }
}
