/*
 * Serves the classic cash flow report through four HTTP endpoints. Every action first runs Access,
 * which rejects unconfigured or forced-demo setups, loads the menu session, resolves the user's
 * customer access and checks a per-user hidden-amounts flag. Open returns a default date range,
 * Report hands a validated filter and that access to the store, and Other lists or changes shared
 * calendar entries under separate permissions. Result turns known exceptions into HTTP problem
 * responses, and Map binds the routes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ClassicCashFlowService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration configuration;
    private readonly ClassicCashFlowStore store;
    private readonly ILogger<ClassicCashFlowService> logger;

    public ClassicCashFlowService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration configuration,
        ClassicCashFlowStore store,
        ILogger<ClassicCashFlowService> logger)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.configuration = configuration;
        this.store = store;
        this.logger = logger;
    }

    /// <summary>
    /// Throws 409 before any database work when there is no real company connection. The user check
    /// reads as "row count is not one, or (not admin and hidden is true)", because &amp;&amp; binds
    /// tighter than ||. So an admin skips the hidden flag but still needs exactly one matching row.
    /// </summary>
    internal async Task<PaymentPlanningContext> Access(CancellationToken ct)
    {
        if (!settings.Configured
            || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Nakit Akış Raporu için gerçek şirket bağlantısı gereklidir.", 409);
        }

        await menu.YukleAsync(ct);
        var u = menu.AktifKullanici ?? throw new ErpAccessDeniedException();

        // This access result for code "4-3-10" is carried in the returned context and later passed
        // to the store by Report.
        var access = await identities.CustomersAsync(u, menu.SirketNo, ct, "4-3-10");
        // The hidden flag comes from the system connection, while report data uses the company
        // connection opened by the callers.
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var hidden = await SqlRowReader.Read(
            c,
            null,
              "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds,
            ct,
            ("@id", u.Id));
        if (hidden.Count != 1 || !u.Admin && hidden[0]["hidden"] is true)
        {
            throw new ErpAccessDeniedException();
        }
        // A null section number becomes an empty string, so the context never carries null there.
        return new(menu.SirketNo, u.Id, u.DisplayName, access, menu.AktifSirket.Id, menu.BolumNo ?? "");
    }

    internal async Task<object> Open(CancellationToken ct)
    {
        var its = await Access(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The date comes from the database server's clock, not the web host's. With a server date
        // of 10 March, begin is 3 March and end is 10 March of the next year.
        var now = await SqlRowReader.Read(c, null, "SELECT CONVERT(date,GETDATE()) today", settings.CommandTimeoutSeconds, ct);
        var today = (DateTime)now[0]["today"];
        return new
        {
            scope = its.Scope,
            begin = DateOnly.FromDateTime(today.AddDays(-7)),
            end = DateOnly.FromDateTime(today.AddYears(1))
        };
    }

    internal async Task<object> Report(ClassicCashFlowFilter filter, CancellationToken ct)
    {
        // The filter is checked before Access, so a rejected filter costs no database round trip.
        ClassicCashFlowRules.Validate(filter);
        var its = await Access(ct);
        var output = await store.Read(filter, its.Access, ct);
        return new { output, scope = its.Scope };
    }

    internal async Task<object> Other(ErpCalendarOtherCommand? input, CancellationToken ct)
    {
        var its = await Access(ct);
        // Access has already thrown when no user is active, and the null-forgiving operator
        // depends on that call order.
        var u = menu.AktifKullanici!;
        if (!await identities.CustomerPermission(u, "Oku", ct, "4-2-14")) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var shared = new ErpCalendarStore(c, settings.CommandTimeoutSeconds, its);
        if (input is not null)
        {
            ErpCalendarRules.Validate(input);
            // Only the action "add" needs "Ekle". Every other action value that passes validation
            // needs "Cikar".
            if (!await identities.CustomerPermission(u, input.Action == "add" ? "Ekle" : "Cikar", ct, "4-2-14")) throw new ErpAccessDeniedException();
            return await shared.Other(input, ct);
        }
        return new
        {
            rows = await shared.OtherList(ct),
            canAdd = await identities.CustomerPermission(u, "Ekle", ct, "4-2-14"),
            canRemove = await identities.CustomerPermission(u, "Cikar", ct, "4-2-14")
        };
    }

    /// <summary>
    /// Each exception type maps to its own status. A SqlException is logged with only its number
    /// and the user and company ids, and it returns 503. Any other exception propagates unchanged.
    /// </summary>
    internal async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Nakit Akış Raporu veya işlem yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex)
        {
            logger.LogWarning("Web App | Nakit Akış Raporu SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}", ex.Number, menu.AktifKullanici?.Id, menu.AktifSirket?.Id);
            return Results.Problem(detail: "Nakit akış kaynakları okunamadı veya işlem geri alındı. Kısmi toplam gösterilmedi.", statusCode: 503);
        }
    }

    /// <summary>
    /// GET and POST on "/other" share one method. GET passes null to get the list and flags, while
    /// POST passes the bound command to apply a change.
    /// </summary>
    internal static void Map(WebApplication app)
    {
      app.MapGet("/api/classic-cash-flow", (ClassicCashFlowService s, CancellationToken ct) => s.Result(() => s.Open(ct)));
      app.MapPost("/api/classic-cash-flow/report", (ClassicCashFlowFilter f, ClassicCashFlowService s, CancellationToken ct) => s.Result(() => s.Report(f, ct)));
      app.MapGet("/api/classic-cash-flow/other", (ClassicCashFlowService s, CancellationToken ct) => s.Result(() => s.Other(null, ct)));
      app.MapPost("/api/classic-cash-flow/other", (ErpCalendarOtherCommand r, ClassicCashFlowService s, CancellationToken ct) => s.Result(() => s.Other(r, ct)));
    }
}
