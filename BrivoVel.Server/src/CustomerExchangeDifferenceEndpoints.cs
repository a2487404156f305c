/*
 * Maps three routes for customer exchange differences (options, calculate and save). Each
 * delegates to CustomerExchangeDifferenceService through one wrapper that turns known exceptions
 * into HTTP responses.
 */
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CustomerExchangeDifferenceEndpoints
{
 internal static void Map(WebApplication app){
  app.MapGet("/api/customer-exchange-difference/options",(CustomerExchangeDifferenceService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
  app.MapPost("/api/customer-exchange-difference/calculate",(CustomerExchangeFilter filter,CustomerExchangeDifferenceService s,CancellationToken ct)=>Result(()=>s.Calculate(filter,ct)));
  app.MapPost("/api/customer-exchange-difference/save",(CustomerExchangeSave input,CustomerExchangeDifferenceService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));
 }
 /// <summary>
 /// Success returns 200 with the result. Argument errors become 400, rule errors keep their own
 /// status, access denial gives 403, a missing company selection 409, and SQL errors 503 with the
 /// SQL error number in the title. Any other exception propagates.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object>> work)
 {try{return Results.Ok(await work());}
  catch(ArgumentException ex){return Results.BadRequest(new{error=ex.Message});}
  catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}
  catch(ErpAccessDeniedException){return Results.Problem(title:"Cari kur farkı işlemi için yetkiniz bulunmuyor.",statusCode:403);}
  catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
  catch(Microsoft.Data.SqlClient.SqlException ex){return Results.Problem(title:"Web App · Kur farkı işlemi tamamlanamadı (SQL "+ex.Number+"). Hesaplamayı yenileyin.",statusCode:503);}
 }
}
