/*
 * Produces the aggregated cash-flow report. It validates the filter, refuses demo or unconfigured
 * setups, and loads the active user and company. It then scopes customers for screen 34-2-005 and
 * checks a per-user flag. Finally it reads a store snapshot and computes rows and period columns
 * from it.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

internal sealed class CashFlowService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, CashFlowStore store)
{
    internal async Task<object> Report(CashFlowFilter filter, CancellationToken ct)
    {
        CashFlowRules.Validate(filter);
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda gerçek nakit akış raporu üretilmez.");
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "34-2-005");
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var flag = await SqlRowReader.Read(c, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        // Exactly one user row must exist, and a non-admin whose hidden-amount flag is true is
        // denied.
        if (flag.Count != 1 || (!menu.AktifKullanici.Admin && flag[0]["hidden"] is true)) throw new ErpAccessDeniedException();
        var snapshot = await store.Read(filter, access, ct);
        // cacheKey joins the user and company ids.
        return new { rows = CashFlowRules.Calculate(filter, snapshot), columns = CashFlowRules.Columns(snapshot.Today, filter.Period), today = DateOnly.FromDateTime(snapshot.Today), rate = snapshot.Rate, currency = filter.Currency, filter, cacheKey = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", note = "ERP 34-2-005 dönem ve hesap kuralları · Kullanıcı/şirket kapsamı · Sıfır hücreler kaynak gibi boş gösterilir." };
    }
}
