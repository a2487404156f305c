/*
 * Exposes the lot API as minimal-API routes under /api/lots, binding route, query and body values
 * and passing each request to the injected LotService. Every handler goes through Result, which
 * awaits the service task, sends a plain value as 200 OK and maps four known exception types to
 * 403, rule-specific, 503 or 400 responses. The file route builds its own IResult inside that
 * wrapper, so it can set headers and stream content while keeping the same error mapping.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class LotEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/lots/{kind}/definition", (string kind, LotService s, CancellationToken ct) => Result(() => s.Definition(kind, ct)));
        app.MapGet("/api/lots/{kind}", (string kind, [AsParameters] LotListRequest input, LotService s, CancellationToken ct) => Result(() => s.List(kind, input, ct)));
        app.MapGet("/api/lots/{kind}/choices", (string kind, string search, LotService s, CancellationToken ct) => Result(() => s.Choices(kind, search, ct)));
        // A missing all flag counts as false, so only an explicit all=true widens the material
        // search.
        app.MapGet("/api/lots/{kind}/materials", (string kind, string search, bool? all, LotService s, CancellationToken ct) => Result(() => s.Materials(kind, search, ct, all == true)));
        // An absent id or sourceLotId reaches the service as 0 and an absent copy flag as false,
        // so /open with no query passes (0, false, 0).
        app.MapGet("/api/lots/{kind}/open", (string kind, int? id, bool? copy, int? sourceLotId, LotService s, CancellationToken ct) => Result(() => s.Open(kind, id ?? 0, copy == true, ct, sourceLotId ?? 0)));
        app.MapGet("/api/lots/{kind}/numbers", (string kind, string department, LotService s, CancellationToken ct) => Result(() => s.Numbers(kind, department ?? "", ct)));
        app.MapPost("/api/lots/{kind}/calculate", (string kind, LotDimensionRequest input, LotService s, CancellationToken ct) => Result(() => s.Calculate(kind, input, ct)));
        app.MapPost("/api/lots/save", (LotCardSave input, LotService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/lots/{kind}/{id:int}/delete", (string kind, int id, LotRecordAction input, LotService s, CancellationToken ct) => Result(() => s.Delete(kind, id, input, ct)));
        app.MapPost("/api/lots/movements/save", (LotMovementSave input, LotService s, CancellationToken ct) => Result(() => s.Movement(input, ct)));
        app.MapPost("/api/lots/{kind}/{id:int}/files/{slot}", (string kind, int id, string slot, LotFileSave input, LotService s, CancellationToken ct) => Result(() => s.FileSave(kind, id, slot, input, ct)));
        app.MapGet("/api/lots/{kind}/{id:int}/files/{slot}", async (string kind, int id, string slot, bool? download, LotService s, HttpResponse response, CancellationToken ct) => await Result(async () =>
        {
            // Headers are set only after the service returns the file, so a failed lookup yields
            // the mapped error response without them.
            var file = await s.File(kind, id, slot, ct);
            response.Headers.CacheControl = "no-store";
            response.Headers.XContentTypeOptions = "nosniff";
            response.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'self'; sandbox";
            // Passing a name makes the response an attachment download; this happens when
            // download=true or the type is application/octet-stream, otherwise the file is served
            // inline under the policy above.
            return download == true || file.ContentType == "application/octet-stream"
                ? Results.File(file.Content, file.ContentType, file.Name)
                : Results.File(file.Content, file.ContentType);
        }));
    }

    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // Exceptions other than the four caught below are not handled here and propagate.
        try
        {
            var data = await action();
            // An IResult from the action, such as the file response, is returned as is; any other
            // value is wrapped in 200 OK.
            return data is IResult result ? result : Results.Ok(data);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem("Lot veya şirket kapsamı için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CardRuleException exception)
        {
            return Results.Json(new { message = exception.Message }, statusCode: exception.Status);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // Only the SQL error number reaches the client, not the exception message.
            return Results.Problem("Lot işlemi tamamlanamadı (SQL " + exception.Number + ").", statusCode: 503);
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new { message = exception.Message });
        }
    }
}
