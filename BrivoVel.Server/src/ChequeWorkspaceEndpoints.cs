/*
 * Registers the cheque and note card endpoints, and through ChequeTrackingEndpoints.Map the
 * tracking ones too, so one startup call maps both groups. Most routes pass their mode segment
 * unchanged to ChequeWorkspaceService, which validates it and checks the matching permission. The
 * two posting routes go to DocumentAccountingCodeService instead. Optional query values get their
 * defaults here, and every handler runs through Result, which maps known exceptions to HTTP status
 * codes.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

internal static class ChequeWorkspaceEndpoints
{
    internal static void Map(WebApplication app)
    {
        ChequeTrackingEndpoints.Map(app);
        // Without query values the list uses type 1 and card id 0.
        app.MapGet("/api/cheque-workspace/{mode}", async (string mode, int? type, int? cardId, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.List(mode, type ?? 1, cardId ?? 0, ct)));
        // Missing copy or inspect flags count as false, because a null bool? is not equal to true.
        // The service derives the required permission from id, copy and inspect.
        app.MapGet("/api/cheque-workspace/{mode}/cards/{id:int}", async (string mode, int id, int? type, bool? copy, bool? inspect, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Open(mode, id, type ?? 1, copy == true, inspect == true, ct)));
        // Unlike the list and card routes, type is a required query value here; a request without
        // it fails parameter binding before the service is called.
        app.MapGet("/api/cheque-workspace/{mode}/numbers", async (string mode, int type, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Numbers(mode, type, ct)));
        app.MapGet("/api/cheque-workspace/{mode}/customers", async (string mode, string? search, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Customers(mode, search ?? "", ct)));
        // kind is also a required query value, passed unchanged to the service.
        app.MapGet("/api/cheque-workspace/{mode}/cards/{id:int}/related", async (string mode,int id,string kind,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.Related(mode,id,kind,ct)));
        app.MapGet("/api/cheque-workspace/{mode}/{id:int}/record-info", async (string mode, int id, int? page, string? search, ChequeWorkspaceService s, CancellationToken ct)=>await Result(()=>s.RecordInfo(mode,id,page??1,search??"",ct)));
        app.MapGet("/api/cheque-workspace/{mode}/{id:int}/record-info/{logId:int}", async (string mode, int id, int logId, ChequeWorkspaceService s, CancellationToken ct)=>await Result(()=>s.RecordInfoDetail(mode,id,logId,ct)));
        // The GET review passes null and the POST repair passes the body; the service treats null
        // as a review needing Oku and a body as a repair needing Duzenle.
        app.MapGet("/api/cheque-workspace/{mode}/status-review",async(string mode,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.StatusReview(mode,null,ct)));
        app.MapPost("/api/cheque-workspace/{mode}/status-repair",async(string mode,ChequeStatusRepair input,ChequeWorkspaceService s,CancellationToken ct)=>await Result(()=>s.StatusReview(mode,input,ct)));
        app.MapPost("/api/cheque-workspace/notes/bank-audit", async (ChequeBankAudit input, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.BankAudit(input, ct)));
        app.MapPost("/api/cheque-workspace/{mode}/save", async (string mode, ChequeCardInput input, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/cheque-workspace/{mode}/command", async (string mode, ChequeCardCommand input, ChequeWorkspaceService s, CancellationToken ct) => await Result(() => s.Command(mode, input, ct)));
        // Both posting routes share one service method: GET passes no input, POST passes the
        // submitted ChequePostingSave.
        app.MapGet("/api/cheque-workspace/receipts/{id:int}/posting", async(int id,DocumentAccountingCodeService s,CancellationToken ct)=>await Result(()=>s.PostCheque(id,null,ct)));
        app.MapPost("/api/cheque-workspace/receipts/{id:int}/posting", async(int id,ChequePostingSave input,DocumentAccountingCodeService s,CancellationToken ct)=>await Result(()=>s.PostCheque(id,input,ct)));
    }
    /// <summary>
    /// Same mapping as the tracking endpoints' Result, but with its own overflow message;
    /// exceptions outside this list are not caught.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Tutar hesaplama sınırını aşıyor." }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Çek/senet işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Çek/senet işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.", statusCode: 503); }
    }
}
