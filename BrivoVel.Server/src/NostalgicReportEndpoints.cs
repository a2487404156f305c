/*
 * Maps the four nostalgic report routes onto NostalgicReportService and turns each call's result
 * into JSON through one shared wrapper, or turns its known exception into an HTTP error. The
 * routes hold no logic of their own. Options and lookup are GET routes, and saving filter memory
 * and building a report are POST routes that take JSON bodies.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server.Nostalgic;

namespace BrivoVel.Server;

internal static class NostalgicReportEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/nostalgic-reports/options",(NostalgicReportService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
        app.MapGet("/api/nostalgic-reports/lookup/{kind}",(string kind,string? search,NostalgicReportService s,CancellationToken ct)=>Result(()=>s.Lookup(kind,search,ct)));
        app.MapPost("/api/nostalgic-reports/memory",(NostalgicFilterMemoryInput input,NostalgicReportService s,CancellationToken ct)=>Result(()=>s.Remember(input,ct)));
        app.MapPost("/api/nostalgic-reports/report",(NostaljikRaporFiltreDegerleri input,NostalgicReportService s,CancellationToken ct)=>Result(()=>s.Report(input,ct)));
    }

    /// <summary>
    /// Only the listed exception types become responses: argument errors give 400 with their
    /// message, rule errors keep their own status, access errors give 403, a missing company gives
    /// 409, and SQL errors give 503 with the SQL error number. Any other exception propagates to
    /// the host.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try{return Results.Json(await action(), ErpDecimalJson.Api);}
        catch(ArgumentException x){return Results.BadRequest(new { message=x.Message });}
        catch(CardRuleException x){return Results.Problem(title:x.Message,statusCode:x.Status);}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Rapor, şirket veya tutarsal alanlar için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(SqlException x){return Results.Problem(title:$"Nostaljik rapor okunamadı (SQL {x.Number}). Kısmi rapor üretilmedi.",statusCode:503);}
    }
}
