/*
 * Maps the salesperson card HTTP routes onto SalespersonService. Every handler goes through
 * Result, which wraps the returned object in 200 OK and turns known exceptions into status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SalespersonEndpoints
{
    internal static void Map(WebApplication app)
    {
        // This GET only reads the card for a delete confirmation. The deletion itself is the POST
        // route below.
        app.MapGet("/api/salespersons/{id:int}/delete", (int id, SalespersonService s, CancellationToken ct) => Result(() => s.DeleteCard(id, ct)));
        app.MapPost("/api/salespersons/delete", (SalespersonDelete input, SalespersonService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapGet("/api/salespersons", (SalespersonService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/salespersons/{id:int}", (int id, SalespersonService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/salespersons", (SalespersonSave input, SalespersonService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
    }
    /// <summary>
    /// Argument errors give 400 and card rule errors use their own status. Access denial gives 403,
    /// a missing company choice 409 and SQL failures 503 with the error number. Any other exception
    /// propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new { message = exception.Message }); }
        catch (CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Satış Tems(Plasiyer) okuma, ekleme, düzenleme veya silme yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException exception) { return Results.Problem(title: "Satış Tems(Plasiyer) işlemi tamamlanamadı (SQL " + exception.Number + "). İşlem geri alındı; listeyi yenileyin.", statusCode: 503); }
    }
}
