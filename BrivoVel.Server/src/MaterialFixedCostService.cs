/*
 * Sits between the endpoints and the store. It decides whether the platform runs in demo mode,
 * loads the menu and the caller's customer access, and then asks the store for filter options or
 * runs the assignment. In demo mode, options come back as empty placeholders and execution is
 * refused, so the store is not reached.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record MaterialUpdate(int Id, string Version, Dictionary<string, string> Values);

internal sealed class MaterialFixedCostService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config,
    MaterialFixedCostStore store)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured, or when Platform:ForceDemo
    /// is true.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        // The menu is loaded first because the active user and company passed on below are read
        // from it.
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "1-2-8");
        // More than 500 access codes or departments aborts before any query, which keeps the scope
        // filters bounded.
        if (access.Codes.Count > 500 || access.Departments.Count > 500)
            throw new CardRuleException("Maliyet atama yetki kapsamı teknik sınırı aşıyor; işlem yapılmadı.");
        return access;
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        if (Demo) return new { demo = true, methods = MaterialFixedCostRules.Methods, filters = (object)new { stockDate = DateOnly.FromDateTime(DateTime.Today), rows = Array.Empty<object>(), values = Array.Empty<object>() }, note = "Örnek ortamda maliyet ataması yapılamaz." };
        return new
        {
            demo = false,
            methods = MaterialFixedCostRules.Methods,
            filters = await store.Options(await Access(ct), ct),
            note = "Seçilen malzemelerin yalnızca seçili maliyet alanı güncellenir."
        };
    }

    internal async Task<object> Execute(MaterialFixedCostRequest input, CancellationToken ct)
    {
        // Validation runs before the demo check, so bad input is reported as a bad request even in
        // demo mode.
        MaterialFixedCostRules.Validate(input);
        if (Demo) throw new CardRuleException("Örnek ortamda maliyet ataması yapılamaz.");
        var count = await store.Execute(input, await Access(ct), ct);
        // Target is zero-based, so Target 1 is shown to the user as cost field 2.
        return new { count, message = count == 0 ? "Filtrelere uygun malzeme bulunamadı; hiçbir kayıt değişmedi." : $"Maliyet Ataması Tamamlandı. {count} malzemenin Maliyet {input.Target + 1} alanı güncellendi." };
    }
}
