/*
 * Maps the HTTP routes for work approvals. Every route carries a {kind} segment and passes its
 * work as a lambda to MobileFieldEndpoints.Result. Most routes resolve
 * MobileFieldService.Planning(kind) and call a method on it. Rejection calls
 * OrderEditorService.PlanningRejection instead.
 */
using BrivoVel.Application;
namespace BrivoVel.Server
{
    internal static class WorkApprovalEndpoints
    {
        internal static void Map(WebApplication app)
        {
            // With no query string, pending defaults to true and recalculate to false, so a bare
            // GET lists pending approvals without recalculating.
            app.MapGet("/api/work-approvals/{kind}", (string kind, bool? pending, bool? recalculate, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).Approvals(pending ?? true, ct, recalculate ?? false)));
            // The :int constraint keeps a segment such as stock-analysis from matching here, so
            // the literal routes below don't collide with the id routes.
            app.MapGet("/api/work-approvals/{kind}/{id:int}", (string kind, int id, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).Approval(id, ct)));
            app.MapPost("/api/work-approvals/{kind}/approve", (string kind, MobileApprovalInput input, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).Approve(input, ct)));
            app.MapPost("/api/work-approvals/{kind}/{id:int}/discount", (string kind, int id, MobileDiscountInput input, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).Discount(id, input, ct)));
            // The GET variant passes null as the input and the POST below passes the bound body;
            // both send the same fixed code.
            app.MapGet("/api/work-approvals/{kind}/{id:int}/reject", (string kind, int id, OrderEditorService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.PlanningRejection(kind, id, null, ct, "15-2-3")));
            app.MapPost("/api/work-approvals/{kind}/{id:int}/reject", (string kind, int id, OrderActionInput input, OrderEditorService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.PlanningRejection(kind, id, input, ct, "15-2-3")));
            app.MapGet("/api/work-approvals/{kind}/stock-analysis/options", (string kind, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).StockAnalysisOptions(ct)));
            app.MapPost("/api/work-approvals/{kind}/stock-analysis", (string kind, MobileStockAnalysis input, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).StockAnalysisReport(input, ct)));
            // Takes no request body; only kind and the cancellation token reach RunOrderControl.
            app.MapPost("/api/work-approvals/{kind}/control", (string kind, MobileFieldService s, CancellationToken ct) => MobileFieldEndpoints.Result(() => s.Planning(kind).RunOrderControl(ct)));
        }
    }
}
