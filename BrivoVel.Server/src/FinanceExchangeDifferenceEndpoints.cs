/*
 * Maps the exchange-difference HTTP routes onto FinanceExchangeDifferenceService, running every
 * call through one wrapper that turns known failures into status codes. Cheque collection has two
 * routes of its own that take a cheque filter. The other routes take a mode segment, which the
 * service checks.
 */
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class FinanceExchangeDifferenceEndpoints
{
    /// <summary>
    /// The cheque routes end in collection-calculate and collection-save, so they don't clash with
    /// {mode}/calculate and {mode}/save. A missing lookup search becomes an empty string.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/finance-exchange-difference/cheque/collection-calculate", (ChequeExchangeFilter f, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.CalculateCheque(f, ct)));
        app.MapPost("/api/finance-exchange-difference/cheque/collection-save", (ChequeExchangeSave f, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.SaveCheque(f, ct)));
        app.MapGet("/api/finance-exchange-difference/{mode}/lookup", (string mode, string? search, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.Lookup(mode, search ?? "", ct)));
        app.MapGet("/api/finance-exchange-difference/{mode}/options", (string mode, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.Options(mode, ct)));
        app.MapPost("/api/finance-exchange-difference/{mode}/calculate", (string mode, CustomerExchangeFilter f, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.Calculate(mode, f, ct)));
        app.MapPost("/api/finance-exchange-difference/{mode}/save", (string mode, CustomerExchangeSave f, FinanceExchangeDifferenceService s, CancellationToken ct) => Result(() => s.Save(mode, f, ct)));
    }
    /// <summary>
    /// work() runs inside the try, so failures thrown before or after its first await are both
    /// caught. Argument errors give 400 with their message, CardRuleException keeps its own status,
    /// denial gives 403, no company gives 409 and SQL errors give 503 with the error number. Other
    /// exceptions pass through.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> work) { try { return Results.Ok(await work()); } catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); } catch (CardRuleException e) { return Results.Problem(null, null, e.Status, e.Message); } catch (ErpAccessDeniedException) { return Results.Problem(null, null, 403, "Kur farkı işlemi için yetkiniz bulunmuyor."); } catch (CompanySelectionRequiredException) { return Results.Problem(null, null, 409, "Önce şirket seçin."); } catch (SqlException e) { return Results.Problem(null, null, 503, $"Web App · Kur farkı işlemi tamamlanamadı (SQL {e.Number}). Yeniden hesaplayın."); } }
}
