/*
 * Exposes the mobile field API by routing each HTTP request under /api/mobile to one method of
 * MobileFieldService, and for rejections also OrderEditorService. Every handler hands its call to
 * Result, which awaits it, returns the value as 200 OK, and turns known exception types into error
 * responses. Services and the request's CancellationToken are bound per request, and Map registers
 * all routes on the given WebApplication.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class MobileFieldEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Omitted salesperson or search query values reach List as null.
        app.MapGet("/api/mobile/{kind}", (string kind, string? salesperson, string? search, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.List(kind, salesperson, search, ct)));
        // Because target is a non-nullable string, a request without it fails binding with 400. A
        // missing type is passed as 0.
        app.MapGet("/api/mobile/{kind}/lookup", (string kind, string target, int? type, string? search, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Lookup(kind, target, type.GetValueOrDefault(), search, ct)));
        // This literal path is chosen over /api/mobile/{kind} because literal segments outrank
        // parameters in routing; the same holds for collections. An omitted pending lists pending
        // approvals (true), and an omitted recalculate is false.
        app.MapGet("/api/mobile/approvals", (bool? pending, bool? recalculate, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Approvals(pending.GetValueOrDefault(true), ct, recalculate.GetValueOrDefault())));
        // The int constraint means a non-numeric id matches no route and gets 404.
        app.MapGet("/api/mobile/approvals/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Approval(id, ct)));
        app.MapGet("/api/mobile/approvals/stock-analysis/options", (MobileFieldService s, CancellationToken ct) =>
            Result(() => s.StockAnalysisOptions(ct)));
        app.MapPost("/api/mobile/approvals/stock-analysis", (MobileStockAnalysis input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.StockAnalysisReport(input, ct)));
        app.MapPost("/api/mobile/approvals/control", (MobileFieldService s, CancellationToken ct) =>
            Result(() => s.RunOrderControl(ct)));
        // The GET variant rejects with no input, while the POST variant below passes an optional
        // body, possibly null, to the same Reject call.
        app.MapGet("/api/mobile/approvals/{id:int}/reject", (int id, MobileFieldService s, OrderEditorService orders, CancellationToken ct) =>
            Result(() => s.Reject(id, null, orders, ct)));
        app.MapPost("/api/mobile/approvals/{id:int}/reject", (int id, OrderActionInput? input, MobileFieldService s, OrderEditorService orders, CancellationToken ct) =>
            Result(() => s.Reject(id, input, orders, ct)));
        app.MapPost("/api/mobile/approvals/{id:int}/discount", (int id, MobileDiscountInput input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Discount(id, input, ct)));
        app.MapPost("/api/mobile/approvals/approve", (MobileApprovalInput input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Approve(input, ct)));

        // AsParameters binds the filter's properties individually from the query string.
        app.MapGet("/api/mobile/collections", ([AsParameters] MobileCollectionFilter filter, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Collections(filter, ct)));
        app.MapGet("/api/mobile/collections/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Collection(id, ct)));
        // Cancel and restore share CollectionStatus, with false here for cancel and true for
        // restore.
        app.MapPost("/api/mobile/collections/cancel", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionStatus(input, false, ct)));
        app.MapPost("/api/mobile/collections/restore", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionStatus(input, true, ct)));

        app.MapGet("/api/mobile/bans/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.OpenBan(id, ct)));
        // Bans, routes and reports each use one service method for both actions, with delete
        // choosing the action, and the delete action gets its own /delete or /remove path.
        app.MapPost("/api/mobile/bans", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveBan(input, delete: false, ct)));
        app.MapPost("/api/mobile/bans/delete", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveBan(input, delete: true, ct)));

        app.MapPost("/api/mobile/routes/add", (MobileRouteChange input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.ChangeRoute(input, delete: false, ct)));
        app.MapPost("/api/mobile/routes/remove", (MobileRouteChange input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.ChangeRoute(input, delete: true, ct)));

        app.MapGet("/api/mobile/reports/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Report(id, ct)));
        app.MapPost("/api/mobile/reports", (MobileReportSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveReport(input, delete: false, ct)));
        app.MapPost("/api/mobile/reports/delete", (MobileReportSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveReport(input, delete: true, ct)));

        app.MapGet("/api/mobile/queries/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Query(id, ct)));
        app.MapPost("/api/mobile/queries", (MobileQuerySave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveQuery(input, ct)));
    }

    /// <summary>
    /// The action is invoked inside the try, so an exception thrown before its first await is
    /// caught too. A null result is still returned as 200 OK. ArgumentException subclasses also map
    /// to 400, CardRuleException supplies its own status code, a SqlException yields 503 with its
    /// error number in the detail, and any other exception propagates to the pipeline.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Mobil işlem için gerekli yetki veya kayıt erişimi bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException ex) { return Results.Problem(detail: $"Mobil ERP işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
