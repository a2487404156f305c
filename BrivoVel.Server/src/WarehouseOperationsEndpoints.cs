/*
 * Exposes the package print queue and warehouse operation records over HTTP by handing each
 * request to WarehouseOperationsService. Every handler goes through Result, which returns the
 * service's object as JSON using ErpDecimalJson.Api and turns known exceptions into problem
 * responses. The {kind} route segment is passed on as a raw string, and the service validates it.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal static class WarehouseOperationsEndpoints{
 internal static void Map(WebApplication app){
  // A nullable details flag means only an explicit true asks for details; a missing or false value
  // both become false.
  app.MapGet("/api/package-print-queue",(bool? details,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.PrintQueue(details==true,ct)));app.MapPost("/api/package-print-queue/confirm",(PackagePrintConfirmation input,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.ConfirmPrint(input,ct)));
  // Save is bound to the packages route only, while list, open and delete take any kind. The int
  // constraint on id means a non-numeric id matches no route.
  app.MapGet("/api/warehouse-operations/{kind}",(string kind,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.List(kind,ct)));app.MapGet("/api/warehouse-operations/{kind}/{id:int}",(string kind,int id,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.Open(kind,id,ct)));app.MapPost("/api/warehouse-operations/packages/save",(WarehouseHeaderSave input,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));app.MapPost("/api/warehouse-operations/{kind}/delete",(string kind,WarehouseRecordDelete input,WarehouseOperationsService s,CancellationToken ct)=>Result(()=>s.Delete(kind,input,ct)));}
 /// <summary>
 /// CardRuleException supplies its own status, access denial becomes 403, a missing company
 /// selection becomes 409, and SQL failures become 503 with the SQL error number. Any other
 /// exception is not caught here.
 /// </summary>
 static async Task<IResult> Result(Func<Task<object>> action){try{return Results.Json(await action(),ErpDecimalJson.Api);}catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Depo işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException ex){return Results.Problem(title:$"Web App · Depo işlemi tamamlanamadı (SQL {ex.Number}).",statusCode:503);}}
}
