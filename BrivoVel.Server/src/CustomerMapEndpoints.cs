/*
 * Exposes the customer map over HTTP as four GET routes and one POST route. Every handler passes
 * its query or body values to CustomerMapService and wraps the call in Result, so exceptions the
 * service throws become HTTP error responses.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;

internal static class CustomerMapEndpoints
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/customer-map/options", (Microsoft.AspNetCore.Http.HttpContext context, CustomerMapService s, WebMapFrameHost frames, CancellationToken ct) =>
            Result(() => s.Options(ct, resolveFrame: () => frames.ForRequest(context.Request))));
        // A missing customerId becomes 0. The service rejects only negative values, so 0 passes
        // through to the store.
        app.MapGet("/api/customer-map", (string? search, int? customerId, CustomerMapService s, CancellationToken ct) => Result(() => s.List(search, customerId ?? 0, ct)));
        // A missing branchId becomes 0, which the service treats as "no branch" and so skips the
        // separate parent lookup.
        app.MapGet("/api/customer-map/location", (int customerId, int? branchId, CustomerMapService s, CancellationToken ct) => Result(() => s.Location(customerId, branchId ?? 0, ct)));
        app.MapGet("/api/customer-map/information", (int customerId, CustomerMapService s, CancellationToken ct) => Result(() => s.Information(customerId, ct)));
        app.MapPost("/api/customer-map/location", (CustomerMapLocationSave input, CustomerMapService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
    }
    /// <summary>
    /// A successful result returns 200 with the returned object. ArgumentException returns 400 with
    /// a message body. CardRuleException keeps its own status, access denial returns 403, a missing
    /// company selection returns 409, and SqlException returns 503 with the SQL error number in the
    /// title. Any other exception is not caught here.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (ArgumentException e) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { message = e.Message }); }
        catch (CardRuleException e) { return Microsoft.AspNetCore.Http.Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(title: "Cari haritası veya konum düzenleme yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Microsoft.AspNetCore.Http.Results.Problem(title: "Harita işlemi tamamlanamadı (SQL " + e.Number + "). Listeyi yenileyin.", statusCode: 503); }
    }
}
