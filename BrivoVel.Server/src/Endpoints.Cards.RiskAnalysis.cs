/*
 * Exposes the risk analysis operations of RiskAnalysisService as HTTP routes and funnels every
 * handler through Result, which writes the returned object as JSON using the ErpDecimalJson.Api
 * options. Known exception types become problem responses with fitting status codes, and any other
 * exception propagates unchanged.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class RiskAnalysisEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/risk-analysis", async (RiskAnalysisService s, CancellationToken ct) => await Result(() => s.List(ct)));
        app.MapGet("/api/risk-analysis/{id:int}", async (int id, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.Open(id, ct)));
        app.MapGet("/api/risk-analysis/history/{customer:int}", async (int customer, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.History(customer, ct)));
        app.MapPost("/api/risk-analysis/analyze", async (RiskAnalysisRequest f, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.Analyze(f, ct)));
        app.MapPost("/api/risk-analysis/save", async (RiskAnalysisSave f, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.Save(f, ct)));
        // The draft route accepts the same RiskAnalysisSave body as save but calls Prepare instead
        // of Save.
        app.MapPost("/api/risk-analysis/draft", async (RiskAnalysisSave f, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.Prepare(f, ct)));
        // Deletion is addressed by the Token field of a JSON body, not by an id in the route.
        app.MapPost("/api/risk-analysis/delete", async (DeleteRequest f, RiskAnalysisService s, CancellationToken ct) => await Result(() => s.Delete(f.Token, ct)));
    }

    static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException maps to 400, CardRuleException to its own Status, access denial to
        // 403, a missing company selection to 409 and database errors to 503.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException e) { return Results.Problem(statusCode: 400, detail: e.Message); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Risk analizine, tutarlara veya analizdeki carilere erişim yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "Risk analizi işlemi tamamlanamadı. Şirket bağlantısını ve ERP tablo şemasını kontrol edin."); }
    }

    /// <summary>
    /// Request body for the delete route.
    /// </summary>
    internal sealed record DeleteRequest(string Token);
}
