/*
 * Registers HTTP routes for listing and changing currency types, each delegating to
 * CurrencyTypeService through one shared error mapper. Save, delete and defaults all call Write
 * and differ only in whether rows, an id or the reset flag is passed.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class CurrencyTypeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/currency-types", async (CurrencyTypeService s, CancellationToken ct) => await Result(() => s.List(ct)));
        app.MapPost("/api/currency-types/save", async (CurrencyTypeSave i, CurrencyTypeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, i.Rows, null, false, ct)));
        app.MapPost("/api/currency-types/delete", async (CurrencyTypeCommand i, CurrencyTypeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, null, i.Id, false, ct)));
        app.MapPost("/api/currency-types/defaults", async (CurrencyTypeCommand i, CurrencyTypeService s, CancellationToken ct) => await Result(() => s.Write(i.Version, null, null, true, ct)));
    }
    /// <summary>
    /// ArgumentException becomes 400 with an error body, and CardRuleException keeps its own
    /// status. Access denial maps to 403, while a missing company and any SqlException map to 409,
    /// the latter including the SQL error number. Other exceptions are not caught.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Döviz türleri işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException e) { return Results.Problem(statusCode: 409, detail: $"Web App · Döviz türleri işlemi geri alındı (SQL {e.Number}). Listeyi yenileyin."); }
    }
}
