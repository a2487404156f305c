/*
 * Maps the accounting voucher routes after registering the advanced voucher and account plan
 * routes. Each handler passes its route, query or body values to AccountingVoucherService through
 * the private Result helper. That helper turns known exceptions into HTTP error responses.
 */
using Microsoft.AspNetCore.Http.Features;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class AccountingVoucherEndpoints
{
    internal static void Map(WebApplication app)
    {
        // These two groups are mapped before the voucher routes below, so all three sets are
        // registered from this one Map call.
        AccountingVoucherAdvancedEndpoints.Map(app);
        AccountPlanEndpoints.Map(app);
        app.MapGet("/api/accounting/vouchers", async (AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.List(ct)));
        // inspect and copy are optional query values, and an absent one is passed as false.
        app.MapGet("/api/accounting/vouchers/editor/{id:int}", async (int id, bool? inspect, bool? copy, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Open(id, inspect ?? false, copy ?? false, ct)));
        app.MapGet("/api/accounting/vouchers/catalog", async (AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Catalog(ct)));
        // A missing search query is passed as an empty string, so Accounts never receives null.
        app.MapGet("/api/accounting/vouchers/accounts", async (string? search, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Accounts(search ?? "", ct)));
        app.MapGet("/api/accounting/vouchers/balance", async (string? code, bool? hidden, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Balance(code, hidden, ct)));
        app.MapGet("/api/accounting/vouchers/numbers", async (string? department, int type, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Numbers(department, type, ct)));
        // The amount list comes from the request body and the optional selected value from the
        // query string.
        app.MapPost("/api/accounting/vouchers/calculate", async (List<AccountingVoucherAmount> input, int? selected, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Calculate(input, selected, ct)));
        app.MapPost("/api/accounting/vouchers", async (AccountingVoucherSave input, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Save(input, ct)));
        app.MapGet("/api/accounting/vouchers/delete-preview/{id:int}", async (int id, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.DeletePreview(id, ct)));
        // Delete and mark-checked share Command, with true for delete and false for checked.
        app.MapPost("/api/accounting/vouchers/delete", async (AccountingVoucherCommand input, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Command(input, true, ct)));
        app.MapPost("/api/accounting/vouchers/checked", async (AccountingVoucherCommand input, AccountingVoucherService s, CancellationToken ct) =>
            await Result(() => s.Command(input, false, ct)));
    }
    /// <summary>
    /// Wraps a successful result in 200 OK. ArgumentException becomes 400 with a { message } body,
    /// CardRuleException becomes a problem response with its own status, and access denial becomes
    /// 403. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new { message = exception.Message }); }
        catch (CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Muhasebe fişi veya işlem için yetkiniz bulunmuyor.", statusCode: 403); }
    }
}
