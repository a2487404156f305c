/*
 * Exposes two HTTP endpoints for material fixed-cost assignment: a GET returning the selectable
 * options and a POST running the assignment, both handled by MaterialFixedCostService. Each call
 * goes through Result, which wraps success in 200 OK and turns known failures into problem
 * responses.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class MaterialFixedCostEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-fixed-cost/options", async (MaterialFixedCostService s, CancellationToken ct) => await Result(() => s.Options(ct)));
        app.MapPost("/api/material-fixed-cost/execute", async (MaterialFixedCostRequest input, MaterialFixedCostService s, CancellationToken ct) => await Result(() => s.Execute(input, ct)));
    }

    /// <summary>
    /// Only the listed exception types are translated: argument errors become 400, rule errors use
    /// their own status, access denial 403, missing company or numeric overflow 409, and SQL errors
    /// 503 with the error number; any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Malzeme Sabit Maliyet Ataması veya şirket için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (OverflowException) { return Results.Problem(title: "Maliyet sayısal aralığı aştı; işlem geri alındı.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Maliyet ataması uygulanamadı (SQL {ex.Number}); işlem geri alındı.", statusCode: 503); }
    }
}
