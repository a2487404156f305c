/*
 * Exposes the Panorama integration as HTTP routes that each delegate to one PanoramaService
 * method. The request body is bound from JSON, the service comes from dependency injection, and
 * the request's cancellation token is passed through. Every handler goes through Result, which
 * turns the returned object into a 200 response. Known exception types become problem responses
 * with fixed status codes, so the service reports errors by throwing.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System.Xml;

/// <summary>
/// Body of the execute route, handed unchanged to IncomingExecute; Versions maps an integer key to
/// a string.
/// </summary>
internal sealed record PanoramaExecute(PanoramaQuery Filter, string Scope, Dictionary<int, string> Versions);

internal static class PanoramaEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/integrations/panorama/outcome/check",
            (PanoramaOutcomeCheck input, PanoramaService service, CancellationToken ct) => Result(() => service.CheckOutcome(input, ct)));
        app.MapPost("/api/integrations/panorama/outcome/release",
            (PanoramaOutcomeRelease input, PanoramaService service, CancellationToken ct) => Result(() => service.ReleaseOutcome(input, ct)));
        app.MapPost("/api/integrations/panorama/parameters/delete",
            (PanoramaParameterDelete input, PanoramaService service, CancellationToken ct) => Result(() => service.DeleteParameter(input, ct)));
        app.MapGet("/api/integrations/panorama/categories", (PanoramaService service, CancellationToken ct) => Result(() => service.Categories(ct)));
        // The int route constraint means a non-numeric id never matches this route, so the service
        // only receives parsed integers.
        app.MapGet("/api/integrations/panorama/parameters/{id:int}", (int id, PanoramaService service, CancellationToken ct) => Result(() => service.Parameter(id, ct)));
        app.MapPost("/api/integrations/panorama/parameters/save",
            (PanoramaParameterSave input, PanoramaService service, CancellationToken ct) => Result(() => service.SaveParameter(input, ct)));
        app.MapGet("/api/integrations/panorama/context", (PanoramaService service, CancellationToken ct) => Result(() => service.Context(ct)));
        app.MapPost("/api/integrations/panorama/list", (PanoramaQuery input, PanoramaService service, CancellationToken ct) => Result(() => service.List(input, ct)));
        app.MapPost("/api/integrations/panorama/execute", (PanoramaExecute input, PanoramaService service, CancellationToken ct) => Result(() => service.IncomingExecute(input, ct)));
    }

    /// <summary>
    /// The action is awaited inside the try, so faults raised asynchronously are caught too;
    /// exception types not listed here propagate to the ASP.NET pipeline unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException ex)
        {
            // Derived types such as ArgumentNullException also land here, and their message is
            // returned to the caller as the problem detail.
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (CardRuleException ex)
        {
            // CardRuleException supplies its own status, for example 502 when
            // PanoramaSoapSession.Post rejects a reply.
            return Results.Problem(detail: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            // From here on the detail is a fixed message, so exception text is not sent to the
            // client.
            return Results.Problem(
                detail: "Panorama işlemi için yetkiniz bulunmuyor.",
                statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(
                detail: "Önce şirket seçin.",
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (FormatException)
        {
            // Format and overflow failures while reading values both become 422, each with its own
            // message.
            return Results.Problem(
                detail: "Panorama sayısal veya tarih alanı okunamadı. Servis verilerini kontrol edin.",
                statusCode: StatusCodes.Status422UnprocessableEntity);
        }
        catch (OverflowException)
        {
            return Results.Problem(
                detail: "Panorama sayısal alanı ERP aralığını aşıyor.",
                statusCode: StatusCodes.Status422UnprocessableEntity);
        }
        catch (HttpRequestException)
        {
            // Transport failures and unreadable SOAP XML are both reported as 502 Bad Gateway.
            return Results.Problem(
                detail: "Panorama servisine ulaşılamadı.",
                statusCode: StatusCodes.Status502BadGateway);
        }
        catch (XmlException)
        {
            return Results.Problem(
                detail: "Panorama SOAP yanıtı okunamadı.",
                statusCode: StatusCodes.Status502BadGateway);
        }
        catch (SqlException)
        {
            return Results.Problem(
                detail: "Panorama verileri okunamadı. Veritabanı tanımlarını kontrol edin.",
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
