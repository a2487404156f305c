/*
 * Maps the report output HTTP API onto ReportOutputService. Each route binds its request body or
 * query values and resolves the service from dependency injection. It then runs the call through
 * Result, which turns known exceptions into HTTP error responses.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;

    internal static class ReportOutputEndpoints
    {
        internal static void Map(WebApplication app)
        {
            app.MapPost("/api/report-output/load-layout", (ReportLayoutFileRequest input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.LoadLayout(input,ct)));
            app.MapPost("/api/report-output/advanced-options", (ReportPrintFilter input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.AdvancedOptions(input,ct)));
            app.MapPost("/api/report-output/advanced", (ReportLayoutAdvancedRequest input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.Advanced(input,ct)));
            // Module and type are bound from the query string as integers; missing or non-numeric
            // values fail binding before the service is called.
            app.MapGet("/api/report-output/filters", (int module,int type,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.FilterOptions(module,type,ct)));
            app.MapPost("/api/report-output/import-layouts", (ReportPrintFilter input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.ImportLayouts(input,ct)));
            app.MapPost("/api/report-output/options", (ReportPrintFilter input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.Options(input,ct)));
            app.MapPost("/api/report-output/default", (ReportPrintFilter input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.SetDefault(input,ct)));
            app.MapPost("/api/report-output/rename", (ReportRenameRequest input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.Rename(input,ct)));
            // The PDF bytes become a file download named rapor.pdf; since that is already an
            // IResult, Result returns it without an Ok wrapper.
            app.MapPost("/api/report-output/pdf", (ReportOutputRequest input,ReportOutputService s,CancellationToken ct)=>Result<IResult>(async()=>Results.File(await s.Pdf(input,ct),"application/pdf","rapor.pdf")));
            app.MapPost("/api/report-output/batch-preflight", (ReportBatchOutputRequest input,ReportOutputService s,CancellationToken ct)=>Result<IResult>(async()=>Results.Ok((await s.BatchPreflight(input,ct))!)));
            // The designer host is injected alongside the service and passed through to it.
            app.MapPost("/api/report-output/designer", (ReportDesignRequest input,ReportOutputService s,WebReportDesignerHost host,CancellationToken ct)=>Result<object?>(()=>s.Designer(input,host,ct)));
            app.MapPost("/api/report-output/mail", (ReportMailRequest input,ReportOutputService s,CancellationToken ct)=>Result<object?>(()=>s.Send(input,ct)));
        }
        /// <summary>
        /// Awaits the action and returns an IResult unchanged, otherwise wraps the value in 200 OK.
        /// ArgumentException maps to 400 with an error field and CardRuleException to its own
        /// status. Access denied maps to 403 and a missing company selection to 409. SQL errors map
        /// to 503, where number 208 (invalid object name) points to the setup scripts. Any other
        /// exception propagates.
        /// </summary>
        private static async Task<IResult> Result<T>(Func<Task<T>> action)
        {
            try { var result = await action(); return result as IResult ?? Results.Ok(result); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch(BrivoVel.Application.CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);} catch(ErpAccessDeniedException){return Results.Problem(title:"Rapor, kayıt veya şirket için yetkiniz bulunmuyor.",statusCode:403);} catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);} catch(Microsoft.Data.SqlClient.SqlException ex){return Results.Problem(title:ex.Number==208?"Rapor kayıt tabloları eksik. 006-WebReportLayout.sql ve 007-WebReportOutput.sql kurulmalıdır.":$"Rapor işlemi tamamlanamadı (SQL {ex.Number}).",statusCode:503);}
        }
}
