/*
 * Exposes one POST endpoint that runs the cash-flow report and turns its outcome or failure into
 * an HTTP result.
 */
namespace BrivoVel.Server;

internal static class CashFlowEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/cash-flow/report", async (BrivoVel.Application.CashFlowFilter input, CashFlowService service, CancellationToken ct) =>
            await Result(async () => await service.Report(input, ct)));
    }

    /// <summary>
    /// Wraps the awaited value in 200 OK, and maps each known exception type to its own status:
    /// argument errors become 400 with the message, card-rule errors use the status they carry,
    /// access denial becomes 403, and a missing company selection becomes 409.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (BrivoVel.Application.CardRuleException ex)
        {
            return Results.Problem(title: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "Nakit akış raporu veya tutarsal alan yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            return Results.Problem(title: $"Nakit akış kaynakları okunamadı (SQL {ex.Number}). Kısmi veya sıfırlanmış rapor gösterilmedi.", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
