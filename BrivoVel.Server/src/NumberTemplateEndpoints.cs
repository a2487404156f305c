/*
 * Exposes the number-template operations as minimal-API routes, with one GET or POST per
 * NumberTemplateService method. Each handler gets the service and the request's cancellation token
 * from the endpoint parameters. Every handler runs through Result, which sends the returned object
 * as a 200 response and turns known exceptions into status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class NumberTemplateEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/number-templates/renumber", async (NumberTemplateCommand input, NumberTemplateService s, CancellationToken ct) => await Result(() => s.Renumber(input, ct)));
        // The list route binds mode from the query string, and the POST routes bind their command
        // or save model from the JSON body.
        app.MapGet("/api/number-templates", async (string mode, NumberTemplateService s, CancellationToken ct) => await Result(() => s.List(mode, ct)));
        app.MapPost("/api/number-templates", async (NumberTemplateSave input, NumberTemplateService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapPost("/api/number-templates/delete", async (NumberTemplateCommand input, NumberTemplateService s, CancellationToken ct) => await Result(() => s.Delete(input, ct)));
        app.MapPost("/api/number-templates/defaults", async (NumberTemplateCommand input, NumberTemplateService s, CancellationToken ct) => await Result(() => s.Defaults(input, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException and its subclasses give 400 with the message, and CardRuleException
        // uses its own status. Denied access gives 403, a missing company selection gives 409, and
        // SqlException gives 503 with the SQL error number; any other exception propagates.
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Numara şablonu işlem yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(title: $"Numara şablonu işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı; listeyi yenileyin.", statusCode: 503); }
    }
}
