/*
 * Serves packing-count requests for the active ERP user and company. Each method first runs
 * Access, which loads the menu, rejects the demo or unconfigured setup, checks permissions and
 * builds a BankContext. It then opens a new company connection and passes both to a
 * PackingCountStore. Save also requires the client's scope token to match the current one.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class PackingCountService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
{
    /// <summary>
    /// Reads the menu's active user and company, so it only has a meaningful value after Access has
    /// loaded the menu. Save compares it with the token the form received from Definition.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";
    private async Task<BankContext> Access(bool write, CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda paket sayımı için ERP verisi bulunmuyor.", 409);
        await menu.YukleAsync(ct);
        var u = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // && binds tighter than ||, so company access is always checked, while the "Ekle"
        // permission on "19-2-10" is required only when write is true.
        if (!await identities.CanUseCompanyAsync(u, menu.SirketNo, ct) || write && !await identities.CustomerPermission(u, "Ekle", ct, "19-2-10")) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket!.Id, u.Id, u.DisplayName, await identities.CustomersAsync(u, menu.SirketNo, ct, "19-2-10"));
    }
    internal async Task<object> Definition(CancellationToken ct)
    {
        var access = await Access(false, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { scope = Scope, definition = await new PackingCountStore(c, access, settings).Definition(ct), canSave = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, "19-2-10") };
    }
    internal async Task<object> Calculate(PackingCountFilter f, CancellationToken ct)
    {
        var access = await Access(false, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var r = await new PackingCountStore(c, access, settings).Calculate(f, ct);
        return r;
    }
    internal async Task<object> Save(PackingCountSave i, CancellationToken ct)
    {
        var access = await Access(true, ct);
        if (i.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket değişti. Formu yeniden açın.", 409);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var r = await new PackingCountStore(c, access, settings).Save(i, menu.BolumNo ?? "", ct);
        return r;
    }
}
