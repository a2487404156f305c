/*
 * Exposes bulk messaging over HTTP: four routes, each requiring authorization, hand their work to
 * BulkMessagingService through Run, which serializes the returned object as JSON and turns known
 * exceptions into forbid or problem responses. Exceptions not listed in Run are not caught there.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Whatsapp ve Mail ekranina toplu gonderim servisini acan endpointler.
/// </summary>
internal static class BulkMessagingEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/bulk-messaging", async (BulkMessagingService s, CancellationToken ct) =>
            await Run(() => s.Catalog(ct))).RequireAuthorization();

        app.MapGet("/api/bulk-messaging/contacts", async (
            string source, string? search, int? page, int? pageSize,
            BulkMessagingService s, CancellationToken ct) =>
            await Run(() => s.Contacts(source, search ?? "", page ?? 1, pageSize ?? 100, ct))).RequireAuthorization();

        app.MapGet("/api/bulk-messaging/history", async (BulkMessagingService s, CancellationToken ct) =>
            await Run(() => s.History(ct))).RequireAuthorization();

        app.MapPost("/api/bulk-messaging/send", async (BulkMessageInput input,
            BulkMessagingService s, CancellationToken ct) =>
            await Run(() => s.Send(input, ct))).RequireAuthorization();
    }

    /// <summary>
    /// Only the listed exception types are translated; an ArgumentException yields a fixed 400
    /// message instead of its own message.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try
        {
            var body = await action();
            return Results.Json(body, ErpDecimalJson.Api);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Forbid();
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem("Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (CardRuleException ex)
        {
            return Results.Problem(ex.Message, statusCode: ex.Status);
        }
        catch (ArgumentException)
        {
            return Results.Problem("Mesaj veya iletişim adresi geçersiz. Seçiminizi kontrol edin.",
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            WebAppAudit.RecordFailure(ex);
            // Error numbers 207 and 208 get the database-update message and any other number gets
            // the check-history message; every SQL failure is recorded first and answered with
            // 503.
            return Results.Problem(
                ex.Number is 208 or 207 ? "Veritabanı güncelleme çalıştırınız." : "Gönderim kaydı doğrulanamadı. Geçmişi kontrol edin; aynı isteği yeniden iletmek kaydedilmiş denemeleri tekrar göndermez.",
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
