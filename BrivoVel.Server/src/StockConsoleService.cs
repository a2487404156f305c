/*
 * Serves a read-only stock console over two HTTP endpoints: one for filter options and one for a
 * filtered report. Outside demo mode, every request first runs Access, which loads the menu
 * session, checks the customer read permission and a per-user flag in dbo.Kullanicilar. Only then
 * is StockConsoleStore queried, using the grants returned by Access. The endpoint layer wraps both
 * calls in one handler that turns known exceptions into HTTP status codes.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>Server-side authorization and safe read-only stock console access.</summary>
internal sealed class StockConsoleService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, StockConsoleStore store)
{
    /// <summary>
    /// This is worked out again on every read, so the Platform:ForceDemo setting and the database
    /// configuration are checked per call.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        // The customer grants are fetched before the checks below but are returned only when every
        // check passes.
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "24-2-3");
        var readable = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "1-1-1");
        if (!readable) throw new ErpAccessDeniedException();
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",
            settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
        // A missing or duplicated user row counts as denied rather than as allowed.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // Admins skip this flag. A null or non-bool value falls through as not closed.
        if (!menu.AktifKullanici.Admin && rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
            throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>Authenticated access to the UI options; demo returns no options.</summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        // Demo mode skips authorization and returns an empty options array instead of querying the
        // store.
        if (!Demo) await Access(ct);
        return new {
            demo = Demo, options = Demo ? Array.Empty<object>() : await store.Options(ct),
            message = Demo ? "Örnek ortamda gerçek stok raporu üretilmez." : "Salt okunur stok konsolu · Brüt stok, satış fiyatlı stok değeridir."
        };
    }

    /// <summary>Uses the current session/DB grants rather than browser-supplied access.</summary>
    internal async Task<object> Report(StockConsoleFilter f, CancellationToken ct)
    {
        // Validation runs before the demo check, so an invalid filter gets a 400 even in demo
        // mode.
        StockConsoleRules.Validate(f);
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek stok raporu üretilmez.", 409, null);
        var access = await Access(ct);
        var result = await store.Read(f, access, ct);
        return new { result, createdAtUtc = DateTimeOffset.UtcNow };
    }
}

internal static class StockConsoleEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/stock-console/options", async (StockConsoleService s, CancellationToken ct) =>
            await Result(() => s.Options(ct)));
        app.MapPost("/api/stock-console", async (StockConsoleFilter f, StockConsoleService s, CancellationToken ct) =>
            await Result(() => s.Report(f, ct)));
    }

    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Any exception type not caught here propagates unhandled. A SqlException becomes a 503
        // that reports only the SQL error number.
        try { return Results.Ok(await action()); }
        catch (ArgumentException a) { return Results.BadRequest(new { error = a.Message }); }
        catch (CardRuleException c) { return Results.Problem(statusCode: c.Status, detail: c.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Stok konsolu, malzeme veya tutarsal alanlar için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException sql) { return Results.Problem(statusCode: 503, detail: $"Stok konsolu okunamadı (SQL {sql.Number}). Kısmi rapor üretilmedi."); }
    }
}
