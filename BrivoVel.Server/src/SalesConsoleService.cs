/*
 * Serves a read-only sales console over three HTTP endpoints, each of which passes its call
 * through one exception-to-status mapper. The report and detail calls validate the filter, refuse
 * in demo mode, check the user's access, read sales lines from the store and then either compute
 * the full report or group one slice of it. The access check loads the menu first, because the
 * current user and company number are taken from it.
 */
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record SalesConsoleDetail(
    SalesConsoleFilter Filter, string Dimension, string Key, string Target);
internal sealed class SalesConsoleService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, SalesConsoleStore store)
{
    /// <summary>
    /// Keys come from int.Parse of each option's Value, so a non-numeric or duplicate value throws
    /// when the type is first used.
    /// </summary>
    static readonly IReadOnlyDictionary<int, string> Sectors = CustomerSectorOptions.All.ToDictionary(x => int.Parse(x.Value), x => x.Label);
    /// <summary>
    /// A missing ForceDemo key reads as false, so demo mode then depends only on whether the
    /// database settings are configured.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "24-2-2");
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct,
            ("@user", menu.AktifKullanici.Id));
        // Denied when the user row is missing or duplicated. It is also denied when a non-admin
        // user has the flag set to true; an admin passes regardless of the flag.
        if (rows.Count != 1 || (!menu.AktifKullanici.Admin && rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true))
            throw new ErpAccessDeniedException();
        return access;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // Outside demo mode, Access runs only for the exceptions it may throw, and its result is
        // discarded.
        if (!Demo) await Access(ct);
        return new { Demo, Message = Demo ? "Örnek ortam: gerçek satış raporu üretilmez."
            : "Salt okunur ERP satış konsolu. Özetler malzeme ve hizmet satışlarını ayrı hesaplar." };
    }
    internal async Task<object> Report(SalesConsoleFilter filter, CancellationToken ct)
    {
        SalesConsoleRules.Validate(filter);
        // Validation runs before the demo check, so an invalid filter still yields a 400 in demo
        // mode.
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek satış raporu üretilemez.", 409, null);
        var access = await Access(ct);
        var (lines, orders) = await store.Read(filter, access, ct);
        return new
        {
            Result = SalesConsoleRules.Calculate(filter, lines, orders, Sectors),
            Filter = filter,
            GeneratedAt = DateTimeOffset.UtcNow
        };
    }
    internal async Task<object> Detail(SalesConsoleDetail input, CancellationToken ct)
    {
        SalesConsoleRules.Validate(input.Filter);
        // An unknown dimension gives an empty list, so every target fails the check below. For
        // example, dimension "groups" with target "regions" is rejected.
        var targets = input.Dimension switch
        {
            "groups" => new[] { "customers", "salespeople", "materials" },
            "salespeople" => new[] { "groups", "customers", "materials" },
            "regions" => new[] { "customers", "groups", "materials", "salespeople" },
            _ => Array.Empty<string>()
        };
        if (input.Key is null || input.Key.Length > 200 || !targets.Contains(input.Target))
            throw new ArgumentException("Satış detay komutu geçersiz.");
        if (Demo) throw new CardRuleException("Örnek ortamda satış detayı üretilemez.", 409, null);
        var access = await Access(ct);
        // Reporting currency is forced off so that amounts stay in TL, as the returned message
        // says.
        var (lines, _) = await store.Read(input.Filter with { ReportingCurrency = false }, access, ct);
        // A line of Type 9 matches only SaleType "services", and any other line matches any other
        // value. With "materials", a Type 9 line gives false == true and is dropped. For regions,
        // a key of "" or "<null>" selects lines whose region is null or empty.
        var selected = lines.Where(l => SalesConsoleRules.Included(l)
            && (!input.Filter.ExcludeConsignmentShipments || l.ConsignmentShipment <= 0)
            && (input.Filter.SaleType == "all" || (input.Filter.SaleType == "services") == (l.Type == 9))
            && (input.Dimension == "regions" && input.Key is "" or "<null>"
                ? (l.Region ?? "") == "" : SalesConsoleRules.Key(l, input.Dimension) == input.Key));
        var rows = SalesConsoleRules.Group(selected, input.Target, [], Sectors, detail: true);
        return new { Rows = rows, Message = "Detay, seçili satış kapsamını ve emanet sevkiyat seçimini kullanır. Tutarlar TL olarak gösterilir." };
    }
}

internal static class SalesConsoleEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sales-console/options", async (SalesConsoleService s, CancellationToken ct) => await Result(() => s.Options(ct)));
        app.MapPost("/api/sales-console", async (SalesConsoleFilter f, SalesConsoleService s, CancellationToken ct) => await Result(() => s.Report(f, ct)));
        app.MapPost("/api/sales-console/detail", async (SalesConsoleDetail f, SalesConsoleService s, CancellationToken ct) => await Result(() => s.Detail(f, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // SQL errors become a 503 that reports only the error number. Any exception type not
        // listed here propagates out of the endpoint.
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { Message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Satış konsolu veya tutarsal alanlar için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Satış konsolu okunamadı (SQL {ex.Number}). Kısmi rapor üretilmedi."); }
    }
}
