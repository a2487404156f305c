/*
 * Serves the order analysis HTTP API. Endpoints pass each request to OrderAnalysisService, which
 * either returns an empty demo payload or resolves the caller's rights and queries
 * OrderAnalysisStore over a new company connection. Rights come from Demand, which loads the menu,
 * finds the ERP user, gets customer access for the mode's menu code, and reads company and user
 * flags from the system database. Services report bad input and denied access by throwing, and
 * Result turns those exceptions into HTTP statuses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

/// <summary>
/// Filter body for the control analysis; OrderAnalysisStore.ValidateControl checks it before any
/// demo or database work.
/// </summary>
sealed record OrderControlInput(DateTime From, DateTime To, string? CustomerCode = null, string? MaterialCode = null,
    int Type = 0);

internal sealed class OrderAnalysisService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode holds when database settings are unconfigured or Platform:ForceDemo is true; every
    /// demo path returns before a connection is opened.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Maps a mode to the menu code passed to CustomersAsync; any other mode throws
    /// ArgumentException, which Result reports as 400.
    /// </summary>
    private static string Code(string mode) => mode switch { "termin" => "2-3-4", "stock" => "2-4-1", "control" => "1-2-12", _ => throw new ArgumentException("Sipariş analiz modu geçersiz.") };

    /// <summary>
    /// The menu is loaded before its active user, company and SirketNo are read; a missing user or
    /// flag row throws ErpAccessDeniedException, which becomes 403.
    /// </summary>
    private async Task<(CustomerAccess access, bool hidePrice, bool ownRecords, bool approval)> Demand(
        string mode, CancellationToken ct)
    {
        var code = Code(mode);
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, code);
        using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var company = (await SqlRowReader.Read(system, null, "SELECT SiparisHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Admins always keep prices visible; for others the flag is true only when the column
            // holds boolean true, so NULL counts as false.
            var hide = false;
            if (!user.Admin)
            {
                var u = (await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                    settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                hide = u["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool b && b;
            }
            // Both company flags follow the same rule: NULL or a non-boolean value yields false.
            return (access, hide, company["SiparisHerKullaniciKendiKaydiniGorsun"] is bool a && a,
                company["MobilBekleyenSiparislerOnaylamadanGorunmesin"] is bool p && p);
        }
    }

    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        // Called only to reject an unknown mode before the demo branch can return.
        Code(mode);
        if (mode == "control") return await ControlOptions(ct);
        // The demo range starts one month back for termin and ten days back otherwise, while the
        // non-demo path always starts ten days back.
        if (Demo) return new { demoMode = true, from = mode == "termin" ? DateTime.Today.AddMonths(-1) : DateTime.Today.AddDays(-10), to = DateTime.Today, warehouses = Array.Empty<object>() };
        var rights = await Demand(mode, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Only the warehouse list is read here, and the store gets user 0 with both record flags
        // false.
        var warehouses = await new OrderAnalysisStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds,
            rights.access, 0, false, false).AnalysisWarehouses(ct);
        return new { demoMode = false, from = DateTime.Today.AddDays(-10), to = DateTime.Today, warehouses };
    }

    internal async Task<object> ControlOptions(CancellationToken ct)
    {
        // The result of Demand is discarded; the call only lets a denied caller fail with 403
        // before any range is returned.
        if (!Demo) await Demand("control", ct);
        // The range covers the whole current calendar year, from its first day to its last.
        return new { demoMode = Demo, from = new DateTime(DateTime.Today.Year, 1, 1), to = new DateTime(DateTime.Today.Year, 12, 31) };
    }

    internal async Task<object> Control(OrderControlInput input, CancellationToken ct)
    {
        // Validation runs before the demo check, so bad filters get 400 even in demo mode.
        OrderAnalysisStore.ValidateControl(input);
        if (Demo) return new { demoMode = true, rows = Array.Empty<object>(), hiddenCommonValues = true };
        var rights = await Demand("control", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new OrderAnalysisStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds, rights.access, menu.AktifKullanici.Id,
            rights.ownRecords, rights.approval).Control(input, rights.hidePrice, ct);
        // hiddenCommonValues is the negation of hidePrice, so it is true when prices are shown;
        // demo mode also reports true.
        return new { demoMode = false, hiddenCommonValues = !rights.hidePrice, rows };
    }

    internal async Task<object> ControlLookup(string kind, string search, CancellationToken ct)
    {
        // Only the two lookup kinds are accepted, and search is capped at 100 characters; an empty
        // search is allowed.
        if (kind is not ("customers" or "materials") || search.Length > 100) throw new ArgumentException("Seçim araması geçersiz.");
        if (Demo) return new { rows = Array.Empty<object>(), more = false };
        var rights = await Demand("control", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new OrderAnalysisStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds, rights.access, menu.AktifKullanici.Id,
            rights.ownRecords, rights.approval).ControlLookup(kind, search, ct);
        // more is true only when the store returns over 100 rows; for example, 101 rows gives true
        // and exactly 100 gives false.
        return new { rows, more = rows.Count > 100 };
    }

    internal async Task<object> Stock(OrderStockAnalysisInput input, CancellationToken ct)
    {
        if (Demo) return new { demoMode = true, rows = Array.Empty<object>() };
        var rights = await Demand("stock", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new OrderAnalysisStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds,
            rights.access, menu.AktifKullanici.Id, rights.ownRecords, rights.approval)
            .StockAnalysis(input, rights.hidePrice, ct);
        return new { demoMode = false, rows };
    }

    internal async Task<object> Termin(TerminAnalysisInput input, CancellationToken ct)
    {
        // The demo payload carries two notices with empty title and text.
        if (Demo) return new { customers = Array.Empty<object>(), negative = Array.Empty<object>(),
            notices = new[] { new { title = "", text = "" }, new { title = "", text = "" } } };
        var rights = await Demand("termin", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // From defaults to one month before today; the store takes the token before the start
        // date.
        return await new OrderAnalysisStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds,
            rights.access, menu.AktifKullanici.Id, rights.ownRecords, rights.approval)
            .Termin(input.IncludeCommercial, ct, input.From ?? DateTime.Today.AddMonths(-1));
    }
}

internal static class OrderAnalysisEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Every endpoint sets Cache-Control to no-store and wraps its service call in Result.
        app.MapGet("/api/order-analysis/{mode}/options", async (string mode, HttpResponse response, OrderAnalysisService s,
            CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store"; return await Result(() => s.Options(mode, ct));
        });
        app.MapPost("/api/order-analysis/control", async (OrderControlInput input, HttpResponse response,
            OrderAnalysisService s, CancellationToken ct) =>
        { response.Headers.CacheControl = "no-store"; return await Result(() => s.Control(input, ct)); });
        app.MapGet("/api/order-analysis/control/lookup/{kind}", async (string kind, string? search, HttpResponse response,
            OrderAnalysisService s, CancellationToken ct) =>
        { response.Headers.CacheControl = "no-store"; return await Result(() => s.ControlLookup(kind, search ?? "", ct)); });
        app.MapPost("/api/order-analysis/stock", async (OrderStockAnalysisInput input, HttpResponse response,
            OrderAnalysisService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store"; return await Result(() => s.Stock(input, ct));
        });
        app.MapPost("/api/order-analysis/termin", async (TerminAnalysisInput input, HttpResponse response,
            OrderAnalysisService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store"; return await Result(() => s.Termin(input, ct));
        });
    }

    /// <summary>
    /// The service call is awaited inside the try, so async failures reach these handlers.
    /// ArgumentException and its subclasses give 400 with the message, and CardRuleException gives
    /// its own status. Access denial gives 403, a missing company selection gives 409, and SQL
    /// errors give 503 with the error number. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> read)
    {
        try { return Results.Ok(await read()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (Application.CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Sipariş analizi veya şirket kapsamı için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Sipariş analizi hazırlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
