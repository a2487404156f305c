/*
 * Registers the cooperative module's HTTP routes, each a thin lambda that binds route, query and
 * body values plus injected services and forwards them to one CooperativeService method. Most
 * routes take a {mode} segment and pass that string through unchanged, so one set of service
 * methods serves every cooperative screen. Every handler runs through Result, which awaits the
 * service call, writes the returned object as JSON with the ERP decimal options, and turns known
 * failures into problem responses.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
/// <summary>
/// Body for the number route; Scope is optional and goes to CooperativeService.Number as part of
/// the request.
/// </summary>
internal sealed record CooperativeNumberRequest(string? Scope);
/// <summary>
/// Body for the preview route; Rate defaults to 0, ReplaceRate to false and Schedule to null when
/// the JSON leaves them out.
/// </summary>
internal sealed record CooperativePreview(CooperativeFilter Filter,decimal Rate=0,bool ReplaceRate=false,CooperativeSchedule? Schedule=null);
internal static class CooperativeEndpoints{
 internal static void Map(WebApplication app){
  app.MapGet("/api/cooperative/company-transfer/companies",(CooperativeService s,CancellationToken ct)=>Result(()=>s.TransferCompanies(ct)));
  app.MapGet("/api/cooperative/company-transfer/lookup",(int targetId,string table,string? search,CooperativeService s,CancellationToken ct)=>Result(()=>s.TransferLookup(targetId,table,search??"",ct)));
  // Preview and execute share CompanyTransfer with the same body; only the boolean differs, false
  // here and true on execute.
  app.MapPost("/api/cooperative/company-transfer/preview",(CooperativeCompanyTransfer v,CooperativeService s,CancellationToken ct)=>Result(()=>s.CompanyTransfer(v,false,ct)));
  app.MapPost("/api/cooperative/company-transfer/execute",(CooperativeCompanyTransfer v,CooperativeService s,CancellationToken ct)=>Result(()=>s.CompanyTransfer(v,true,ct)));
  // Accounting routes also inject AccountingVoucherService and hand it to the cooperative service,
  // which does the voucher work through it.
  app.MapGet("/api/cooperative/collections/{id:int}/accounting",(int id,CooperativeService s,AccountingVoucherService a,CancellationToken ct)=>Result(()=>s.Posting(id,a,ct)));
  app.MapPost("/api/cooperative/collections/accounting",(CooperativePostingSave v,CooperativeService s,AccountingVoucherService a,CancellationToken ct)=>Result(()=>s.Post(v,a,ct)));
  app.MapPost("/api/cooperative/collections/accounting/undo",(CooperativePostingUndo v,CooperativeService s,AccountingVoucherService a,CancellationToken ct)=>Result(()=>s.UndoPosting(v,a,ct)));
  app.MapGet("/api/cooperative/pivot/layouts",(CooperativeService s,CancellationToken ct)=>Result(()=>s.Layouts(ct)));
  app.MapPost("/api/cooperative/pivot/layouts",(PivotLayoutSave v,CooperativeService s,CancellationToken ct)=>Result(()=>s.SaveLayout(v,ct)));
  app.MapPost("/api/cooperative/pivot/layouts/delete",(PivotLayoutDelete v,CooperativeService s,CancellationToken ct)=>Result(()=>s.DeleteLayout(v,ct)));
  app.MapGet("/api/cooperative/pivot/layouts/legacy/{id:int}",(int id,CooperativeService s,CancellationToken ct)=>Result(()=>s.LegacyLayout(id,ct)));
  app.MapPost("/api/cooperative/cards/taxpayer",(CooperativeTaxpayerQuery v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Taxpayer(v,ct)));
  app.MapPost("/api/cooperative/{mode}/list",(string mode,CooperativeFilter f,CooperativeService s,CancellationToken ct)=>Result(()=>s.List(mode,f,ct)));
  // The pending list reuses Read with the fixed mode "bulk-receipts", kind "pending", id 0 and an
  // empty search.
  app.MapGet("/api/cooperative/bulk-receipts/pending",(CooperativeService s,CancellationToken ct)=>Result(()=>s.Read("bulk-receipts","pending",0,"",ct)));
  app.MapGet("/api/cooperative/{mode}/editor",(string mode,CooperativeService s,CancellationToken ct)=>Result(()=>s.Read(mode,"editor",0,"",ct)));
  // The field name is folded into the kind string, so field "member" reaches Read as
  // "lookup:member"; a missing search becomes an empty string.
  app.MapGet("/api/cooperative/{mode}/lookup/{field}",(string mode,string field,string? search,CooperativeService s,CancellationToken ct)=>Result(()=>s.Read(mode,"lookup:"+field,0,search??"",ct)));
  // The int constraint keeps a segment such as "editor" from binding here, and a non-numeric id
  // gets no match on this route.
  app.MapGet("/api/cooperative/{mode}/{id:int}",(string mode,int id,CooperativeService s,CancellationToken ct)=>Result(()=>s.Read(mode,"card",id,"",ct)));
  app.MapPost("/api/cooperative/{mode}/number",(string mode,CooperativeNumberRequest v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Number(mode,v,ct)));
  app.MapPost("/api/cooperative/{mode}/save",(string mode,CooperativeSave v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Save(mode,v,ct)));
  app.MapPost("/api/cooperative/{mode}/command",(string mode,CooperativeCommand v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Command(mode,v,ct)));
  app.MapPost("/api/cooperative/{mode}/preview",(string mode,CooperativePreview v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Preview(mode,v,ct)));
  app.MapPost("/api/cooperative/{mode}/batch",(string mode,CooperativeBatch v,CooperativeService s,CancellationToken ct)=>Result(()=>s.Batch(mode,v,ct)));
 }
 /// <summary>
 /// Maps failures to status codes: CardRuleException uses its own Status, ArgumentException and
 /// OverflowException give 400, access denial 403, a missing company choice 409, and SqlException
 /// 503 with its error number in the title. Any other exception is not caught here.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object?>> action){
  try{return Results.Json(await action(), ErpDecimalJson.Api);}
  catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}
  catch(ArgumentException e){return Results.Problem(title:e.Message,statusCode:400);}
  catch(OverflowException){return Results.Problem(title:"Sayısal değer ERP aralığını aşıyor.",statusCode:400);}
  catch(ErpAccessDeniedException){return Results.Problem(title:"Kooperatif işlemi için yetkiniz bulunmuyor.",statusCode:403);}
  catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
  catch(SqlException e){return Results.Problem(title:$"Web App · Kooperatif işlemi tamamlanamadı (SQL {e.Number}).",statusCode:503);}
 }
}
