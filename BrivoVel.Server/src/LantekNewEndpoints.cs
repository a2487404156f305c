/*
 * Exposes the service operations under /api/lantek-new as minimal API endpoints, each of which
 * resolves LantekNewService and the request's cancellation token. JSON endpoints run their service
 * call through Result, which serializes the returned object and turns known exception types into
 * problem responses. The file download and image endpoints return raw bytes instead, so they do
 * their own narrower exception mapping. A group filter marks every response from these routes as
 * not cacheable.
 */
namespace BrivoVel.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using BrivoVel.Application;

internal static class LantekNewEndpoints
{
    /// <summary>
    /// The action is awaited inside the try, so exceptions thrown by the task are caught here as
    /// well as synchronous ones. Any exception type not listed below propagates to the host's own
    /// handling.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Json(await action(), ErpDecimalJson.Api);
        }
        catch (ArgumentException e)
        {
            // This also catches derived types such as ArgumentNullException, and the exception's
            // own message is sent to the client.
            return Results.Problem(statusCode: 400, detail: e.Message);
        }
        catch (FormatException)
        {
            return Results.Problem(statusCode: 400, detail: "Geçerli bir sayı veya tarih girin.");
        }
        catch (CardRuleException e)
        {
            // The status code comes from the exception, so the service decides between codes such
            // as 400, 404 or 409 for rule violations.
            return Results.Problem(statusCode: e.Status, detail: e.Message);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: 403, detail: "Lantek işlemi veya şirket kapsamı için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: 409, detail: "Önce şirket seçin.");
        }
        catch (SqlException)
        {
            return Results.Problem(statusCode: 503, detail: "Lantek veritabanı işlemi tamamlanamadı. SQL değişiklikleri geri alındı.");
        }
        catch (IOException)
        {
            return Results.Problem(statusCode: 409, detail: "Mevcut ERP bağlantı dosyasına erişilemiyor.");
        }
        catch (OverflowException)
        {
            return Results.Problem(statusCode: 400, detail: "Değer ERP sayısal aralığını aşıyor.");
        }
    }

    internal static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/lantek-new");
        // The filter sets the header before the endpoint runs, so even problem responses carry
        // no-store.
        group.AddEndpointFilter(async (c, next) =>
        {
            c.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(c);
        });
        group.MapGet("/context", (LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewContext(ct)));
        group.MapPost("/settings", (LantekNewSettingsCommand input, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewSettings(input, ct)));
        group.MapGet("/folders", (LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewFolders(ct)));
        group.MapPost("/job", (LantekNewJob input, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewLoadJob(input.Job, ct)));
        group.MapGet("/requests", (string? search, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewRequests(search, ct)));
        // A missing search becomes an empty string for Materials and Payments, while the requests
        // endpoint passes null through unchanged.
        group.MapGet("/materials", (string? search, LantekNewService s, CancellationToken ct) => Result(() => s.Materials(search ?? "", ct)));
        group.MapGet("/numbers", (string? department, LantekNewService s, CancellationToken ct) => Result(() => s.Numbers(department, ct)));
        group.MapGet("/payments", (string? search, LantekNewService s, CancellationToken ct) => Result(() => s.Payments(search ?? "", ct)));
        group.MapPost("/quotes", (LantekNewCreate input, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewCreateQuote(input, ct)));
        group.MapGet("/quotes/{id:int}", (int id, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewOpenQuote(id, ct)));
        group.MapPost("/quotes/{id:int}", (int id, LantekNewEdit input, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewSaveQuote(id, input, ct)));
        // Passing null as the file input makes the same service method list files; the POST route
        // below supplies a file instead.
        group.MapGet("/quotes/{id:int}/files", (int id, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewFiles(id, null, ct)));
        group.MapPost("/quotes/{id:int}/files", (int id, LantekNewFile input, LantekNewService s, CancellationToken ct) => Result(() => s.LantekNewFiles(id, input, ct)));
        // This bypasses Result because it returns a file body rather than JSON.
        group.MapGet("/quotes/{id:int}/files/{file:int}", async (int id, int file, bool? image, LantekNewService s, CancellationToken ct) =>
        {
            try
            {
                var (bytes, type, name) = await s.LantekNewDownload(id, file, image ?? false, ct);
                // With image=true no download name is given, so no attachment filename is sent and
                // the browser can show the bytes inline.
                return Results.File(bytes, type, image == true ? null : name);
            }
            catch (ErpAccessDeniedException) { return Results.Forbid(); }
            catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        });
        group.MapPost("/image", async (LantekNewImage input, LantekNewService s, CancellationToken ct) =>
        {
            try
            {
                var (bytes, type) = await s.LantekNewImage(input, ct);
                return Results.File(bytes, type);
            }
            catch (ErpAccessDeniedException) { return Results.Forbid(); }
            catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
            catch (IOException) { return Results.Problem(statusCode: 404, detail: "Parça resmi sunucudan okunamıyor."); }
            catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Lantek resim verisi okunamadı."); }
        });
    }
}

/// <summary>
/// Request body for the /image endpoint, naming a part number alongside a ticket string.
/// </summary>
internal sealed record LantekNewImage(string Ticket, int Part);
