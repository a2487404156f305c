/*
 * Registers the account plan HTTP routes. Each handler hands its query, route or body values to
 * AccountingVoucherService and wraps the call in Result, which returns the service's object as 200
 * OK. Result also turns the service's known exceptions into 400, rule-specific or 403 responses,
 * so the service itself never builds HTTP replies.
 */
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal static class AccountPlanEndpoints
{
    internal static void Map(WebApplication app)
    {

        // A missing status becomes 0 and a missing mode becomes 2 before the list call; no-store
        // keeps clients from reusing a cached list.
        _ = app.MapGet("/api/accounting/plan", async (int? status, int? mode, HttpResponse response, AccountingVoucherService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => s.PlanList(status ?? 0, mode ?? 2, ct));
        });
        // Absent inspect or copy flags are passed as false, so a plain GET by id opens the plan
        // normally.
        _ = app.MapGet("/api/accounting/plan/{id:int}", (int id, bool? inspect, bool? copy, AccountingVoucherService s, CancellationToken ct) => Result(() => s.PlanOpen(id, inspect ?? false, copy ?? false, ct)));
        _ = app.MapPost("/api/accounting/plan", (AccountPlanSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.PlanSave(input, ct)));
        _ = app.MapPost("/api/accounting/plan/delete", (AccountPlanDelete input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.PlanDelete(input, ct)));
        _ = app.MapPost("/api/accounting/plan/standard", (AccountPlanStandard input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.PlanStandard(input, ct)));
        // The GET form passes null to PlanTypes, while the POST form below passes the posted body
        // to the same method.
        _ = app.MapGet("/api/accounting/plan/types", async (HttpResponse response, AccountingVoucherService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return await Result(() => s.PlanTypes(null, ct)); });
        _ = app.MapPost("/api/accounting/plan/types", (AccountPlanTypes input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.PlanTypes(input, ct)));
    }
    /// <summary>
    /// Exceptions other than these three are not caught and propagate out of the handler.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ApiMessage(ex.Message));
        }
        catch (CardRuleException ex)
        {
            // The status code comes from the exception, so each rule failure picks its own code.
            return Results.Problem(title: null, detail: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: null, detail: "Muhasebe hesap planı veya işlem için yetkiniz bulunmuyor.", statusCode: 403);
        }
    }
}
