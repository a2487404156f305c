/*
 * Exposes packing-count definition, calculation and save as HTTP routes that hand off to
 * PackingCountService. Each handler runs through Result, which serializes the returned object as
 * JSON with the ErpDecimalJson.Api options and turns known exceptions into problem responses. Any
 * other exception type is not caught here.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Builder; using Microsoft.AspNetCore.Http;
namespace BrivoVel.Server;
internal static class PackingCountEndpoints{internal static void Map(WebApplication app){app.MapGet("/api/packing-count",async(PackingCountService s,CancellationToken ct)=>await Result(()=>s.Definition(ct)));app.MapPost("/api/packing-count/calculate",async(PackingCountFilter f,PackingCountService s,CancellationToken ct)=>await Result(()=>s.Calculate(f,ct)));app.MapPost("/api/packing-count/save",async(PackingCountSave i,PackingCountService s,CancellationToken ct)=>await Result(()=>s.Save(i,ct)));}
/// <summary>
/// CardRuleException keeps its own status, so one exception type can signal 400 or 409. Access
/// denial becomes 403, a missing company selection 409, numeric overflow 400, and SQL failures 503
/// with the server error number in the title.
/// </summary>
private static async Task<IResult>Result(Func<Task<object>>action){try{return Results.Json(await action(),ErpDecimalJson.Api);}catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Paket sayımı için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
catch(OverflowException){return Results.Problem(title:"Sayım miktarı veya düzeltme sayısal aralığı aşıyor.",statusCode:400);}catch(SqlException e){return Results.Problem(title:$"Web App · Paket sayımı tamamlanamadı (SQL {e.Number}).",statusCode:503);}}
}
