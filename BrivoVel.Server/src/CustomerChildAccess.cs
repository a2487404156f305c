/*
 * Gates customer sub-record access for the active user and company. Demo mode applies when the
 * database is not configured or `Platform:ForceDemo` is set; in that mode permission checks pass
 * and scopes get a "demo:" prefix. Otherwise `Demand` loads customer permissions, requires both
 * "Oku" and the requested operation, and then confirms the customer is visible by reading it
 * through an id filter. `Access` screens single rows against the user's codes.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

internal sealed class CustomerChildAccess(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config,
    SqlCustomerReader customers)
{
    internal bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Outside demo mode, user 5, company 2 and feature "notes" give "5:2:notes".
    /// </summary>
    internal string Scope(string feature) => Demo ? "demo:" + feature : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{feature}";

    internal async Task<bool> Permission(string operation, CancellationToken ct)
    {
        return Demo || await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "4-1-1");
    }
    internal async Task Demand(int customer, string operation, CancellationToken ct)
    {
        // Zero or negative ids mean the customer is not saved yet, which gives 409.
        if (customer <= 0) throw new CardRuleException("Bu işlem için önce cari hesabı kaydedin.", 409);
        if (Demo) { DemoCustomerCards.Read(customer); return; }
        await menu.CariYetkileriniYukleAsync(ct);
        if (!await Permission("Oku", ct) || !await Permission(operation, ct))
            throw new ErpAccessDeniedException();
        var filter = JsonSerializer.Serialize(new[] { new { column = "id", op = "eq", value = customer.ToString() } });
        var page = await customers.ReadAsync(new CustomerListRequest(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, filter, null, null), ct);
        // Zero rows means the customer is outside the user's record scope.
        if (page.Items.Count != 1) throw new ErpAccessDeniedException();
    }
    internal bool Access(Dictionary<string, object?> row)
    {
        string S(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        // Admins skip all three tests. An empty YetkiKodu or BolumKodu restricts nothing, and a
        // missing Turu counts as type 0.
        if (!menu.AktifKullanici.Admin && ((S("YetkiKodu") != "" && !menu.KullaniciYetkiKodlari.Contains(S("YetkiKodu")))
                || (S("BolumKodu") != "" && !menu.KullaniciYetkiliSirketBolumleri.Contains(S("BolumKodu")))
                || menu.KapaliCariTurleri.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu") ?? 0))))
            return false;
        return true;
    }
}
