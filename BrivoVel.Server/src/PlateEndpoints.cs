/*
 * Maps the logistics plate HTTP routes onto PlateService and turns its known failures into HTTP
 * responses. JSON routes run each service call through Result, which returns 200 with the payload
 * or hands a caught exception to Failure. The image route returns JPEG bytes itself, with caching
 * turned off. Failure picks a status from the exception type: 400, the rule's own status, 403,
 * 409, or 503. Camera routes are added at the end through PlateCameraEndpoints.Map.
 */
using ImageMagick;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal static class PlateEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/logistics-plate/{mode}/options", (string mode, PlateService service, CancellationToken ct) => Result(() => service.Options(mode, ct)));
        app.MapPost("/api/logistics-plate/{mode}/read", (string mode, PlateQuery input, PlateService service, CancellationToken ct) => Result(() => service.List(mode, input, ct)));
        app.MapGet("/api/logistics-plate/{mode}/detail/{id:int}", (string mode, int id, string? scope, PlateService service, CancellationToken ct) => Result(() => service.Detail(mode, id, scope, ct)));
        app.MapGet("/api/logistics-plate/{mode}/match", (string mode, string? plate, string? scope, PlateService service, CancellationToken ct) => Result(() => service.Match(mode, plate, scope, ct)));
        // Literal segments outrank route parameters when routes are matched, so this path reaches
        // Cleanup rather than Write with mode "settings" and action "cleanup".
        app.MapPost("/api/logistics-plate/settings/cleanup", (PlateCommand input, PlateService service, CancellationToken ct) => Result(() => service.Cleanup(input, ct)));
        app.MapPost("/api/logistics-plate/{mode}/whatsapp", (string mode, PlateWhatsAppCommand input, PlateService service, CancellationToken ct) => Result(() => service.OpenWhatsApp(mode, input, ct)));
        // Generic command route. POSTs to "whatsapp" never land here, because the literal route
        // above wins over the {action} parameter.
        app.MapPost("/api/logistics-plate/{mode}/{action}", (string mode, string action, PlateCommand input, PlateService service, CancellationToken ct) => Result(() => service.Write(mode, action, input, ct)));
        app.MapGet("/api/logistics-plate/{mode}/image/{id:int}/{kind}", async (string mode, int id, string kind, string? scope, PlateService service, HttpContext context, CancellationToken ct) =>
        {
            // Set before the try, so both the image and any failure response are sent with
            // no-store.
            context.Response.Headers.CacheControl = "no-store";
            try
            {
                var bytes = await service.Image(mode, id, kind, scope, ct);
                return Results.File(bytes, "image/jpeg");
            }
            catch (Exception ex) when (ex is ArgumentException or CardRuleException or ErpAccessDeniedException or CompanySelectionRequiredException)
            {
                return Failure(ex);
            }
        });
        PlateCameraEndpoints.Map(app);
    }

    /// <summary>
    /// Arms are tested in order, and ArgumentException also matches its subclasses. IOException,
    /// UnauthorizedAccessException and MagickException reach the default arm and become 503.
    /// </summary>
    internal static IResult Failure(Exception ex) => ex switch
    {
        ArgumentException => Results.BadRequest(new MessageAnswer<string>(ex.Message)),
        CardRuleException rule => Results.Problem(statusCode: rule.Status, detail: rule.Message),
        ErpAccessDeniedException => Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Plaka işlemi için yetkiniz bulunmuyor."),
        CompanySelectionRequiredException => Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."),
        SqlException sql => Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: $"Web App · Plaka veritabanı işlemi tamamlanamadı (SQL {sql.Number}). Ekranı yenileyin."),
        _ => Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "Web App · Plaka işlemi tamamlanamadı. Bağlantıyı kontrol edin.")
    };

    /// <summary>
    /// The action is a delegate, so exceptions thrown while creating or awaiting its task are both
    /// caught. Exception types outside the filter propagate.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (Exception ex) when (ex is ArgumentException or CardRuleException or ErpAccessDeniedException or CompanySelectionRequiredException or SqlException or IOException or UnauthorizedAccessException or MagickException) { return Failure(ex); }
    }
}

internal sealed record PlateWhatsAppCommand(int Id, string Phone, string Scope, int? MatchedVehicleId = null, string MatchedVehicleVersion = "");

/// <summary>
/// Body model shared by the cleanup and write routes. Omitted JSON fields keep these defaults: 0,
/// "", null or false.
/// </summary>
internal sealed record PlateCommand(int Id = 0, string Version = "", string Scope = "", Dictionary<string, JsonElement>? Values = null, Dictionary<string, string>? Settings = null, bool RegisterVehicle = false, Dictionary<string, JsonElement>? Vehicle = null, string VehicleVersion = "", bool OpenBarrier = false, string? Image = null, bool Approve = false, int? MatchedVehicleId = null, string MatchedVehicleVersion = "");
