/*
 * Exposes listing, opening and saving of shipping plans as HTTP endpoints that hand the work to
 * ShippingPlanningService. Every call goes through Result, which writes the returned object as
 * JSON with ErpDecimalJson.Api or turns known exceptions into error responses.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ShippingPlanningEndpoints
{
    internal static void Map(WebApplication app)
    {
        // When hideClosed is absent from the query it becomes false. no-store keeps responses out
        // of caches because their content depends on the active user and company.
        app.MapGet("/api/shipping-planning", async (bool? hideClosed, HttpResponse response, ShippingPlanningService s, CancellationToken ct) =>
        { response.Headers.CacheControl = "no-store";
            return await Result(() => s.List(hideClosed ?? false, ct)); });
        app.MapGet("/api/shipping-planning/{kind}/{id:int}",
            async (string kind, int id, HttpResponse response, ShippingPlanningService s, CancellationToken ct) =>
            { response.Headers.CacheControl = "no-store"; return await Result(() => s.Open(kind, id, ct)); });
        // The JSON body is bound to ShippingPlanWrite, and its Scope must match the caller's
        // current session.
        app.MapPost("/api/shipping-planning", async (ShippingPlanWrite input, ShippingPlanningService s, CancellationToken ct) =>
            await Result(() => s.Save(input, ct)));
    }

    /// <summary>
    /// ArgumentException maps to 400, CardRuleException to its own Status, access denial to 403, a
    /// missing company selection to 409, and SQL errors to 503 with the SQL error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Sevkiyat planlama işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503,
            detail: $"Sevkiyat işlemi tamamlanamadı (SQL {ex.Number}). Değişiklikler geri alındı."); }
    }
}
