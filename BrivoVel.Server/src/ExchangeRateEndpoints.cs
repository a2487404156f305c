/*
 * Maps the exchange-rate HTTP routes onto ExchangeRateService and converts the failures they raise
 * into HTTP results. Every route goes through Result, which returns 200 with the service's return
 * value or maps a known exception to 400, 403, 409, 502 or 503. Any other exception propagates.
 */
using Microsoft.AspNetCore.Builder; using Microsoft.AspNetCore.Http; using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ExchangeRateEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/exchange-rates/startup", (ExchangeRateService service,CancellationToken ct)=>Result<ExchangeRateStartupResult>(()=>service.Startup(ct)));
        app.MapGet("/api/exchange-rates", (DateTime date,ExchangeRateService service,CancellationToken ct)=>Result<object>(()=>service.List(date,ct)));
        app.MapPost("/api/exchange-rates",(ExchangeRateSave input,ExchangeRateService service,CancellationToken ct)=>Result<object>(()=>service.Save(input,ct)));
        app.MapPost("/api/exchange-rates/delete",(ExchangeRateDelete input,ExchangeRateService service,CancellationToken ct)=>Result<object>(()=>service.Delete(input,ct)));
        app.MapPost("/api/exchange-rates/import",(ExchangeRateImport input,ExchangeRateService service,CancellationToken ct)=>Result<ExchangeRateImportResult>(()=>service.Import(input,ct)));
    }
    /// <summary>
    /// An invalid argument returns 400 with its message. CardRuleException keeps its own status. A
    /// SQL failure returns 409 and reports only the error number. An unreachable TCMB returns 503,
    /// and a bulletin that fails XML parsing returns 502.
    /// </summary>
    static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException error) { return Results.BadRequest(new { error=error.Message }); }
        catch (CardRuleException error) { return Results.Problem(statusCode:error.Status,detail:error.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode:403,detail:"Döviz kurları işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode:409,detail:"Önce şirket seçin."); }
        catch (SqlException error) { return Results.Problem(statusCode:409,detail:$"Kur işlemi geri alındı (SQL {error.Number}). Şema ve kayıt ilişkilerini kontrol edin."); }
        catch (HttpRequestException) { return Results.Problem(statusCode:503,detail:"TCMB'ye ulaşılamadı. Kurlar değiştirilmedi."); }
        catch (System.Xml.XmlException) { return Results.Problem(statusCode:502,detail:"TCMB bülteni doğrulanamadı. Kurlar değiştirilmedi."); }
        catch (TaskCanceledException) { return Results.Problem(statusCode:503,detail:"Kur işlemi zaman aşımına uğradı. Listeyi yenileyerek kayıt durumunu kontrol edin."); }
    }
}
