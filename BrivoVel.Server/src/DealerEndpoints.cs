/*
 * Exposes dealer operations over HTTP: one GET for options and POSTs for listing, previewing and
 * transferring, each handing the bound request and its cancellation token to DealerService. Every
 * handler runs through Result, which turns the service's return value into a 200 response and maps
 * known exceptions to error responses.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DealerEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/dealers/options", async (string? mode, DealerService s, CancellationToken ct) => await Result(() => s.Options(mode, ct)));
        app.MapPost("/api/dealers/list", async (DealerQuery q, DealerService s, CancellationToken ct) => await Result(() => s.List(q, ct)));
        // Preview and transfer bind the same input type, so the same body can be previewed and
        // then transferred.
        app.MapPost("/api/dealers/preview", async (DealerTransferInput q, DealerService s, CancellationToken ct) => await Result(() => s.Preview(q, ct)));
        app.MapPost("/api/dealers/transfer", async (DealerTransferInput q, DealerService s, CancellationToken ct) => await Result(() => s.Transfer(q, ct)));
    }

    /// <summary>
    /// Exceptions not caught here reach the host unchanged. The warning exception keeps its own
    /// status code and returns its key with the message.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (DealerInvoiceWarningException ex) { return Results.Json(new { error = ex.Message, key = ex.Key }, statusCode: ex.Status); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Bayi işlemi veya bağlı kayıt için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            // Any SQL failure becomes a 409 whose title carries the SQL error number.
            return Results.Problem(title: $"Web App · Bayi işlemi geri alındı (SQL {ex.Number}). ERP bayi şemasını ve kayıt ilişkilerini kontrol edin.", statusCode: 409);
        }
    }
}
