/*
 * Exposes transport directory list, open, save, delete-preview and delete operations as HTTP
 * routes keyed by a kind segment, each handing the bound arguments and cancellation token straight
 * to TransportDirectoryService. Every handler goes through Result, so a success becomes 200 with
 * the service's return value and known failures become error responses.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class TransportEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/transport/{kind}/{id:int}/delete-preview", async (string kind, int id, TransportDirectoryService service, CancellationToken ct) =>
            await Result(() => service.DeletePreview(kind, id, ct)));
        app.MapPost("/api/transport/{kind}/delete", async (string kind, TransportDelete input, TransportDirectoryService service, CancellationToken ct) =>
            await Result(() => service.Delete(kind, input, ct)));
        app.MapGet("/api/transport/{kind}", async (string kind, TransportDirectoryService service, CancellationToken ct) =>
            await Result(() => service.List(kind, ct)));
        app.MapGet("/api/transport/{kind}/{id:int}", async (string kind, int id, TransportDirectoryService service, CancellationToken ct) =>
            await Result(() => service.Open(kind, id, ct)));
        app.MapPost("/api/transport/{kind}", async (string kind, TransportSave input, TransportDirectoryService service, CancellationToken ct) =>
            await Result(() => service.Save(kind, input, ct)));
    }

    /// <summary>
    /// Translates the awaited outcome into an HTTP result: ArgumentException and its subclasses
    /// give 400 with an error body, CardRuleException carries its own status, access and
    /// company-selection failures give 403 and 409, and SQL errors give 503 quoting the SQL error
    /// number; any other exception is not caught here and propagates.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Taşıyıcı rehberi veya işlem için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, title: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, title: $"Taşıyıcı bilgileri işlenemedi (SQL {ex.Number})."); }
    }
}
