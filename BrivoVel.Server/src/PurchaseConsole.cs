/*
 * Serves the purchase console over HTTP: four endpoints pass requests to PurchaseConsoleService,
 * and one wrapper turns its results or exceptions into responses. Outside demo mode, every service
 * call first loads the menu and checks financial permission through Access. Report, analysis and
 * warehouse saving also require each selected warehouse to be among the user's readable
 * warehouses. The saved warehouse selection lives in web preferences under one memory key. A save
 * is refused when the scope it carries differs from the current user and company. Demo mode blocks
 * reports, analysis and saving.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class PurchaseConsoleService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _configuration;
    private readonly PurchaseConsoleStore _store;
    private readonly WebPreferencesStore _preferences;
    /// <summary>
    /// Preference key under ReportFilterMemory that SaveWarehouses writes and Options reads back.
    /// </summary>
    private const string MemoryKey = "purchase-console:warehouses";

    public PurchaseConsoleService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, PurchaseConsoleStore store, WebPreferencesStore preferences)
    {
        _menu = menu; _identities = identities; _settings = settings; _configuration = configuration; _store = store; _preferences = preferences;
    }
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is true; a missing
    /// ForceDemo key reads as false.
    /// </summary>
    private bool Demo => !_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// User id 7 in company 3 gives "7:3". It is only meaningful after YukleAsync has loaded the
    /// active user and company, so it is read after Access.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}";
    /// <summary>
    /// The menu must be loaded before the customer lookup reads the active user and company. A
    /// missing financial capability throws, which becomes 403.
    /// </summary>
    private async Task<(CustomerAccess Access, bool Ai, string Ambar)> Access(CancellationToken ct)
    {
        await _menu.YukleAsync(ct);
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, "24-5-2");
        var caps = await _store.Capabilities(ct);
        if (!caps.FinancialAllowed) throw new ErpAccessDeniedException();
        return (access, caps.Ai, caps.ActiveWarehouse);
    }
    /// <summary>
    /// The filter rules run before the demo check, so malformed input still gets 400 in demo mode.
    /// </summary>
    private async Task<CustomerAccess> Validate(PurchaseConsoleFilter f, string? scope, CancellationToken ct)
    {
        PurchaseConsoleRules.Validate(f);
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek satınalma raporu üretilemez.", 409, null);
        return await Authorized(f.Warehouses, scope, ct);
    }
    /// <summary>
    /// Repeats the demo check because SaveWarehouses calls this directly. A null scope skips the
    /// scope match. Codes are compared ignoring case, so "a1" matches "A1", and an empty selection
    /// passes.
    /// </summary>
    private async Task<CustomerAccess> Authorized(string[] selected, string? scope, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda ambar tercihi kaydedilemez.", 409, null);
        var (access, _, _) = await Access(ct);
        if (scope != null && scope != Scope) throw new ErpAccessDeniedException();
        var rows = await _store.Warehouses(access, ct);
        var codes = rows.Select(r => Convert.ToString(r["code"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Any(w => !codes.Contains(w))) throw new ErpAccessDeniedException();
        return access;
    }
    internal async Task<object> Report(PurchaseConsoleFilter f, CancellationToken ct)
    {
        var access = await Validate(f, null, ct);
        var data = await _store.Read(f, access, ct, false);
        // Adds the fill ratio to each order-fill row; a missing or null amount counts as 0.
        foreach (var row in data["SiparisKarsilama"])
            row["Oran"] = PurchaseConsoleRules.Ratio(Amount(row,"KarsilananTutar"), Amount(row,"SiparisTutar"));
        var labels = CustomerSectorOptions.All.ToDictionary(x => x.Value, x => x.Label);
        // A sector code that is null or has no entry in CustomerSectorOptions gets the label
        // "Tanımsız".
        foreach (var row in data["Sektor"]) row["Sektor"] = labels.GetValueOrDefault(Convert.ToString(row["SektorKodu"]) ?? "", "Tanımsız");
        return new { Data = data, Filter = f, GeneratedAt = DateTimeOffset.UtcNow };
    }
    /// <summary>
    /// The warehouses the user may choose, the selection saved by SaveWarehouses and whether
    /// analysis is allowed. A missing or unreadable saved selection counts as none.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        if (Demo) return new { Demo = true, Warehouses = Array.Empty<object>(), Selected = Array.Empty<string>(), Ai = false, ActiveWarehouse = "", Scope = "" };
        var (access, ai, warehouse) = await Access(ct);
        var snapshot = await _preferences.Read(ct);
        // The selection is used only if preferences are available and the stored value is an
        // object holding a Warehouses array. Null entries become "". Codes are not rechecked here
        // against the current warehouse list.
        string[] selected = snapshot.Available && snapshot.Values.ReportFilterMemory?.GetValueOrDefault(MemoryKey) is { ValueKind: JsonValueKind.Object } saved
            && saved.TryGetProperty("Warehouses", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().Select(w => w.GetString() ?? "").ToArray() : [];
        return new { Demo = false, Warehouses = await _store.Warehouses(access, ct), Selected = selected, Ai = ai, ActiveWarehouse = warehouse, Scope };
    }
    internal async Task<object> SaveWarehouses(PurchaseConsoleWarehouses input, CancellationToken ct)
    {
        PurchaseConsoleRules.ValidateWarehouses(input.Warehouses);
        await Authorized(input.Warehouses, input.Scope, ct);
        // Replaces any earlier selection, and only after authorization has passed.
        await _preferences.SaveReportFilter(MemoryKey, JsonSerializer.SerializeToElement(new { Warehouses = input.Warehouses }), ct);
        return new { LoggedIn = true };
    }
    internal async Task<object> Analysis(PurchaseConsoleFilter f, CancellationToken ct)
    {
        var access = await Validate(f, null, ct);
        // Access runs a second time here, reloading the menu and capabilities only to read the
        // analysis flag. If the flag is false, the request gets 403.
        if (!(await Access(ct)).Ai) throw new ErpAccessDeniedException();
        var data = await _store.Read(f, access, ct, true);
        return new { Data = data, GeneratedAt = DateTimeOffset.UtcNow, Method = "ERP analiz komutu: bugünün açılış özeti ve seçili dönemin en çok satan malzemeleri. Ambar ve alış türü filtreleri bu kaynak analizini etkilemez." };
    }
    /// <summary>
    /// A missing key or null value gives 0.
    /// </summary>
    internal static decimal Amount(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0);
}

internal static class PurchaseConsoleEndpoints
{
    /// <summary>
    /// Each route delegates to the service inside Result, so all four share one exception-to-status
    /// mapping.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/purchase-console/options", async (PurchaseConsoleService s, CancellationToken ct) => await Result(() => s.Options(ct)));
        app.MapPost("/api/purchase-console", async (PurchaseConsoleFilter f, PurchaseConsoleService s, CancellationToken ct) => await Result(() => s.Report(f, ct)));
        app.MapPost("/api/purchase-console/warehouses", async (PurchaseConsoleWarehouses f, PurchaseConsoleService s, CancellationToken ct) => await Result(() => s.SaveWarehouses(f, ct)));
        app.MapPost("/api/purchase-console/analysis", async (PurchaseConsoleFilter f, PurchaseConsoleService s, CancellationToken ct) => await Result(() => s.Analysis(f, ct)));
    }
    /// <summary>
    /// ArgumentException becomes 400. CardRuleException keeps its own status, as in the demo
    /// refusals with 409. Missing company selection gives 409, access denial 403, and SQL failures
    /// 503 with the SQL error number. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, title: "Önce şirket seçin."); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Satınalma konsolu, analiz veya seçili kayıtlar için yetkiniz bulunmuyor."); }
        catch (SqlException e) { return Results.Problem(statusCode: 503, title: $"Satınalma konsolu okunamadı (SQL {e.Number}). Kısmi rapor üretilmedi."); }
    }
}
