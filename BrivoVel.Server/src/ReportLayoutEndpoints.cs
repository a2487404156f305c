/*
 * Exposes report layout management over HTTP: listing, creating, changing, exporting and deleting
 * designs, plus the web report designer sessions. Each handler passes its work to the injected
 * services through Result, which turns domain and SQL exceptions into HTTP problem responses.
 * Designer requests first go through Scope, which picks the owning service from the session's
 * ReportScope or Kind. That scope resolution must succeed before a session is proxied or closed.
 */
using Microsoft.AspNetCore.Http;using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;


internal static class ReportLayoutEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/report-layouts",(int module,int type,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.List(module,type,ct)));
        app.MapPost("/api/report-layouts",(ReportLayoutCreate input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.Create(input,ct)));
        // ASP.NET Core routing ranks literal segments above parameters, so erp-delete and designer
        // below reach their own handlers instead of this generic one.
        app.MapPost("/api/report-layouts/{id:int}/{operation}",(int id,string operation,ReportLayoutChange input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.Change(id,operation,input,ct)));
        app.MapPost("/api/report-layouts/{id:int}/erp-delete",(int id,int module,int type,ReportLayoutChange input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.DeleteErp(id,module,type,input,ct)));
        app.MapPost("/api/report-layouts/{id:int}/designer",(int id,ReportLayoutService s,WebReportDesignerHost host,CancellationToken ct)=>Result(()=>s.Open(id,host,ct)));
        // Sessions whose ReportScope starts with "free-report:" are saved by FreeReportService.
        // All other sessions go to the layout service.
        app.MapPost("/api/report-layouts/designer-save",(ReportLayoutDesignerSave input,ReportLayoutService s,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>Result(()=>host.Session(input.SessionId).ReportScope?.StartsWith("free-report:",StringComparison.Ordinal)==true?freeReports.SaveRuntime(input.SessionId,host,ct):s.Save(input,host,ct)));
        // The export returns the raw XML as a .repx download, for example tasarim-3-12-45.repx for
        // module 3, type 12 and id 45.
        app.MapGet("/api/report-layouts/{id:int}/export",(int id,bool? erp,int module,int type,ReportLayoutService s,CancellationToken ct)=>Result(async()=>{
            var xml=await s.Export(id,erp==true,module,type,ct);return Results.File(xml,"application/xml",$"tasarim-{module}-{type}-{id}.repx");}));
        // The session is closed only after Scope completes. If Scope throws, the session stays
        // open and Result reports the error.
        app.MapPost("/api/report-designer/{id:guid}/close",(Guid id,ReportLayoutService layouts,OutgoingInvoiceService invoices,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>
            Result(async()=>{await Scope(id,layouts,invoices,dashboards,customerConsoles,freeReports,host,ct);host.Close(id);return new Ok<bool>(true);}));
        // This catch-all for GET and POST forwards designer resource requests to the host. Result
        // passes the proxy's Results.Empty through unchanged.
        app.MapMethods("/api/report-designer/{id:guid}/{**resource}",new[]{"GET","POST"},async(Guid id,string resource,HttpContext context,ReportLayoutService layouts,OutgoingInvoiceService invoices,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>await Result(async()=>{var session=await Scope(id,layouts,invoices,dashboards,customerConsoles,freeReports,host,ct);await host.Proxy(session,resource,context,ct);return Results.Empty;}));
    }

    /// <summary>
    /// The checks run in order: the free-report prefix, then customer-console, then a Kind starting
    /// with "dashboard-", then "layout". Any other session falls through to the invoice designer
    /// scope.
    /// </summary>
    private static Task<WebReportDesignSession> Scope(Guid id,ReportLayoutService layouts,OutgoingInvoiceService invoices,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)
        => host.Session(id).ReportScope?.StartsWith("free-report:",StringComparison.Ordinal)==true?freeReports.RuntimeScope(id,host,ct)
            :host.Session(id).ReportScope=="customer-console"?customerConsoles.Scope(id,host,ct)
            :host.Session(id).Kind.StartsWith("dashboard-",StringComparison.Ordinal)?dashboards.RuntimeScope(id,host,ct)
            :host.Session(id).Kind=="layout"?layouts.Scope(id,host,ct):invoices.DesignerScope(id,host,ct);

    /// <summary>
    /// Values that are already an IResult are returned as they are, and anything else is wrapped in
    /// a 200 OK. Exception types not caught here propagate to the host.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try{var value=await action();return value is IResult raw?raw:Results.Ok(value);}
        catch(ArgumentException error){return Results.BadRequest(new Fail<string>(error.Message));}
        catch(CardRuleException error){return Results.Problem(detail:null,statusCode:error.Status,title:error.Message);}
        catch(ErpAccessDeniedException){return Results.Problem(detail:null,statusCode:403,title:"Şirket veya Dizayn Yönetimi işlem yetkiniz bulunmuyor.");}
        catch(CompanySelectionRequiredException){return Results.Problem(detail:null,statusCode:409,title:"Önce şirket seçin.");}
        catch(SqlException error){return Results.Problem(detail:null,statusCode:503,title:error.Number==208?"Tasarım tabloları bulunamadı. Şirket veritabanına 006-WebReportLayout.sql kurulmalıdır.":$"Tasarım kaydı tamamlanamadı (SQL {error.Number}).");}
    }
}
