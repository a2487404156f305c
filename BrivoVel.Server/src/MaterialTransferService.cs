/*
 * Exposes preview and execute HTTP endpoints for material movement transfer, and both call the
 * same service method, differing only in the execute flag. The service refuses to run when the
 * database is not configured or demo mode is forced. Otherwise it loads the menu state, resolves
 * the active user and that user's access for program "1-2-6", opens a company connection and hands
 * the request to MovementTransferStore. A shared wrapper turns the known exception types into HTTP
 * results.
 */
using BrivoVel.Contracts;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace BrivoVel.Server;

internal sealed class MaterialTransferService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration config)
{
    internal async Task<object> Run(MovementTransferRequest input, bool execute, CancellationToken ct)
    {
        // The demo check runs before the menu is loaded, so demo requests never touch the database
        // and always get a 409.
        if (settings.Configured == false || config.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda malzeme hareket aktarımı yapılamaz.", 409);
        // The menu must be loaded before AktifKullanici, SirketNo, AktifSirket and the connection
        // factory are read; a missing user becomes ErpAccessDeniedException, which maps to 403.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, "1-2-6");
        // The using declaration disposes the connection after the store finishes, including when
        // it throws.
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new MovementTransferStore(connection, menu.SirketNo, menu.AktifSirket.Id,
            user.Id, user.DisplayName, settings.CommandTimeoutSeconds,
            MovementTransferDefinition.Material, access).Run(input, execute, ct);
    }
}

internal static class MaterialTransferEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/material-transfer/preview", async (MovementTransferRequest input,
            MaterialTransferService service, CancellationToken ct) => await Result(() => service.Run(input, false, ct)));
        app.MapPost("/api/material-transfer/execute", async (MovementTransferRequest input,
            MaterialTransferService service, CancellationToken ct) => await Result(() => service.Run(input, true, ct)));
    }

    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Only the listed exception types become responses; any other exception propagates out of
        // the wrapper. SQL failures report just the error number, with status 503.
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { Error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Malzeme hareket aktarımı veya seçilen kayıtlara erişim yetkiniz yok.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(detail: "Aktarım tamamlanamadı; değişiklikler uygulanmadı (SQL " + ex.Number + ").", statusCode: 503); }
    }
}
