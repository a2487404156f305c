/*
 * Exposes the HTTP endpoints a local retail agent uses to list machines, poll for a job,
 * acknowledge a job and read a job's status. Each endpoint first passes an ERP session and company
 * check. Every request goes through Result, which runs the service method, serializes the returned
 * object with the ERP decimal JSON options, and turns known exceptions into problem responses.
 * Poll and Ack give RetailAgentQueue a delegate that picks the validating or completing service by
 * the job's Program code.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.Text.Json;

internal sealed class RetailAgentService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration configuration, RetailAgentQueue queue,
    RetailLabelService labels, RetailTransferService transfers, RestaurantService restaurant,
    NcrPosService ncr)
{
    /// <summary>
    /// Every endpoint awaits this before touching the queue. It rejects with a 409
    /// CardRuleException when the database is unconfigured or Platform:ForceDemo is true. It then
    /// requires an active user allowed for the menu's company. The result is the scope of user id,
    /// company id and company number that is passed to each queue call.
    /// </summary>
    async Task<RetailAgentScope> Access(CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Yerel servis gerçek ERP oturumu gerektirir.", 409, null);
        // Runs before the menu's active user, company and company number are read below.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
            throw new ErpAccessDeniedException();
        return new(user.Id, menu.AktifSirket.Id, menu.SirketNo);
    }

    internal async Task<object> Machines(CancellationToken ct)
        => new ItemsResponse<IReadOnlyList<RetailAgentMachine>>(queue.Machines(await Access(ct)));

    internal async Task<object> Poll(RetailAgentPoll input, CancellationToken ct)
        => new ItemResponse<RetailAgentJob?>(await queue.Poll(await Access(ct), input, job => job.Program == "10-2-3"
               ? ncr.Validate(job, ct) : job.Program == "10-2-13" ? restaurant.ValidateJob(job, ct)
               : job.Program is "10-2-1" or "10-2-7" ? transfers.Validate(job, ct) : labels.ValidateJob(job, ct), ct));

    internal async Task<object> Ack(RetailAgentAck input, CancellationToken ct)
        => RetailAgentQueue.Status(await queue.Ack(await Access(ct), input,
            job => job.Program == "10-2-3" ? ncr.Complete(job, ct)
                : job.Program == "10-2-13" ? restaurant.Complete(job, ct)
                : job.Program is "10-2-1" or "10-2-7" ? transfers.Complete(job, ct) : labels.Complete(job, ct), ct));

    internal async Task<object> Status(Guid id, CancellationToken ct)
        => RetailAgentQueue.Status(await queue.Get(await Access(ct), id, ct));

    /// <summary>
    /// RetailAgentService is resolved from the request's services on each call. The job route only
    /// matches ids that parse as GUIDs.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/retail-agent/machines", (RetailAgentService service, CancellationToken ct)
            => Result(() => service.Machines(ct)));
        app.MapPost("/api/retail-agent/poll", (RetailAgentPoll input, RetailAgentService service,
            CancellationToken ct) => Result(() => service.Poll(input, ct)));
        app.MapPost("/api/retail-agent/ack", (RetailAgentAck input, RetailAgentService service,
            CancellationToken ct) => Result(() => service.Ack(input, ct)));
        app.MapGet("/api/retail-agent/jobs/{id:guid}", (Guid id, RetailAgentService service,
            CancellationToken ct) => Result(() => service.Status(id, ct)));
    }

    /// <summary>
    /// CardRuleException keeps its own status, such as the 409 from Access. SQL, IO,
    /// folder-permission and JSON failures become 503. Exceptions not listed here are not caught.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: 403, title: "Perakende işlemi veya şirket için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: 409, title: "Önce şirket seçin.");
        }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, title: e.Message); }
        catch (ArgumentException e) { return Results.Problem(statusCode: 400, title: e.Message); }
        catch (SqlException) {
            return Results.Problem(statusCode: 503, title: "Perakende kayıt işlemi tamamlanamadı; ERP değişiklikleri geri alındı.");
        }
        catch (IOException) {
            return Results.Problem(statusCode: 503, title: "Yerel servis iş kuyruğuna erişilemiyor. İşin durumunu kontrol edip yeniden deneyin.");
        }
        catch (UnauthorizedAccessException) {
            return Results.Problem(statusCode: 503, title: "Yerel servis iş kuyruğuna erişilemiyor. Sunucu klasör yetkilerini kontrol edin.");
        }
        catch (JsonException) {
            return Results.Problem(statusCode: 503, title: "Yerel servis iş kaydı okunamadı. Baskıyı veya aktarımı yeniden göndermeden önce iş durumunu kontrol edin.");
        }
    }
}
