/*
 * Exposes the customer voucher HTTP API by binding each route's query, route and body values to a
 * CustomerVoucherService call. Map is the entry point: it registers the lookup and command routes
 * through MapCommands, then the list and open routes. Every handler wraps its service call in
 * Result, which awaits it and turns the listed exception types into HTTP error responses. Delete,
 * post and unpost each pair a GET preview keyed by id with a POST command that takes a
 * CustomerVoucherCommand body.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CustomerVoucherEndpoints
{
    private static void MapCommands(WebApplication app)
    {
        app.MapGet("/api/customer-vouchers/catalog", (CustomerVoucherService s, CancellationToken ct) => Result(() => s.Catalog(ct)));
        // A missing search query value reaches Lookup as an empty string rather than null.
        app.MapGet("/api/customer-vouchers/lookup/{kind}", (string kind, string? search, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Lookup(kind, search ?? "", ct)));
        // The optional id is passed last and becomes 0 when omitted, so a request without id still
        // calls Numbers.
        app.MapGet("/api/customer-vouchers/numbers", (int type, string department, int? id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Numbers(type, department, ct, id ?? 0)));
        app.MapGet("/api/customer-vouchers/rate", (int currency, DateTime date, bool buy, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Rate(currency, date, buy, ct)));
        // When omitted, type defaults to 16 and copy to false before Editor is called.
        app.MapGet("/api/customer-vouchers/editor/{id:int}", (int id, int? type, bool? copy, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Editor(id, type ?? 16, copy ?? false, ct)));
        app.MapPost("/api/customer-vouchers/save", (CustomerVoucherSave input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/customer-vouchers/next-number", (CustomerVoucherNextNumber input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.NextNumber(input, ct)));
        app.MapPost("/api/customer-vouchers/calculate", (CustomerVoucherCalculation input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/customer-vouchers/summary", (CustomerVoucherSummary input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Summary(input, ct)));
        app.MapPost("/api/customer-vouchers/exchange", (CustomerVoucherExchange input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Exchange(input, ct)));
        app.MapGet("/api/customer-vouchers/customer-currency", (int customerId, DateTime date, CustomerVoucherService s, CancellationToken ct) => Result(() => s.CustomerCurrency(customerId, date, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/delete-preview", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.DeletePreview(id, ct)));
        app.MapPost("/api/customer-vouchers/delete", (CustomerVoucherCommand input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/follow-up", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.FollowUp(id, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/codes", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Codes(id, ct)));
        app.MapPost("/api/customer-vouchers/codes", (CustomerVoucherAccountingSave input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.CodesSave(input, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/posting-preview", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.PostingPreview(id, ct)));
        app.MapPost("/api/customer-vouchers/post", (CustomerVoucherCommand input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Post(input, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/unpost-preview", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.UnpostPreview(id, ct)));
        app.MapPost("/api/customer-vouchers/unpost", (CustomerVoucherCommand input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Unpost(input, ct)));
        app.MapPost("/api/customer-vouchers/mark", (CustomerVoucherCommand input, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Mark(input, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}/related", (int id, CustomerVoucherService s, CancellationToken ct) => Result(() => s.Related(id, ct)));
        // The page number defaults to 1, while search is passed on as given, including null.
        app.MapGet("/api/customer-vouchers/{id:int}/record-info", (int id, int? page, string? search, HttpResponse response, CustomerVoucherService s, CancellationToken ct) =>
        {
            // Setting no-store on the response headers stops the history listing from being
            // cached, so each request gets it fresh from the service.
            response.Headers.CacheControl = "no-store";
            return Result(() => s.History(id, page ?? 1, search, ct));
        });
        app.MapGet("/api/customer-vouchers/{id:int}/record-info/{logId:int}", (int id, int logId, HttpResponse response, CustomerVoucherService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => s.HistoryDetail(id, logId, ct));
        });
    }

    /// <summary>
    /// Calls MapCommands and then adds the list route and the open-by-id route, so every customer
    /// voucher endpoint is registered through this one call.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapCommands(app);
        // Missing query values take fixed defaults. For example, a bare GET becomes page 1, 50
        // rows, sorted by ID ascending, status 0 and period 0, with search and filters left null.
        app.MapGet("/api/customer-vouchers", (int? page, int? pageSize, string? sort, bool? descending, string? search, string? filters, int? status, int? period, CustomerVoucherService service, CancellationToken ct) => Result(() => service.List(new CustomerVoucherQuery(page ?? 1, pageSize ?? 50, sort ?? "ID", descending ?? false, search, filters, status ?? 0, period ?? 0), ct)));
        // The int constraint means a non-numeric segment such as "abc" does not match this route.
        app.MapGet("/api/customer-vouchers/{id:int}", (int id, CustomerVoucherService service, CancellationToken ct) => Result(() => service.Open(id, ct)));
    }

    /// <summary>
    /// The action is invoked inside the try, so exceptions thrown both while creating the task and
    /// while awaiting it are translated. Exception types not caught here propagate out of the
    /// handler.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // A successful result is wrapped in 200 OK. Subclasses of ArgumentException, such as
        // ArgumentNullException, also map to 400, with the message as the title.
        try { return Results.Ok(await action()); }
        catch (ArgumentException error) { return Results.BadRequest(new { title = error.Message }); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Cari hesap fişine erişim yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException error) { return Results.Problem(title: $"Cari hesap fişi okunamadı (SQL {error.Number}).", statusCode: 503); }
    }
}
