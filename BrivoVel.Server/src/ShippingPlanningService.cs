/*
 * Serves shipping-plan reads and saves for the active user and company, and checks permissions on
 * every non-demo call before opening the company database. Demand requires company access, the
 * "Oku" permission and the requested permission under the "22-2-3" key. It then returns the user's
 * customer access, which ShippingPlanningStore is built with. Reads return a Scope string made
 * from the user and company ids, and saves must send it back, so a save after a session switch
 * fails with 409. In demo mode, List returns an empty read-only result and Open and Save are
 * refused.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// 22.2.3 — yetki (Oku/Düzenle) + müşteri erişim kapsamı.
/// </summary>
internal sealed class ShippingPlanningService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public ShippingPlanningService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
        Microsoft.Extensions.Configuration.IConfiguration config)
    { _menu = menu; _identities = identities; _settings = settings; _config = config; }

    /// <summary>
    /// Demo is on when the database settings are not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// For example, user 5 in company 3 gives "5:3:shipping-planning".
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:shipping-planning";

    /// <summary>Sunucu yetki + kapsam tazeleme; operation = Oku | Duzenle.</summary>
    private async Task<(ErpIdentity user, CustomerAccess customerAccess)> Demand(string operation,
        CancellationToken ct, string? scope = null)
    {
        // This runs before AktifKullanici and SirketNo are read, so the checks below use whatever
        // it loads.
        await _menu.YukleAsync(ct);
        var user = await _identities.FindAsync(_menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // "Oku" is always checked, so editing also requires read permission.
        if (!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct) || !await _identities.CustomerPermission(user, "Oku", ct, "22-2-3")
            || !await _identities.CustomerPermission(user, operation, ct, "22-2-3"))
            throw new ErpAccessDeniedException();
        // A null scope, as on reads, skips the session comparison.
        if (scope != null && scope != Scope)
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        return (user, await _identities.CustomersAsync(user, _menu.SirketNo, ct, "22-2-3"));
    }
    private ShippingPlanningStore Store(SqlConnection c, CustomerAccess access) =>
        new(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, access);

    internal async Task<object> List(bool hideClosed, CancellationToken ct)
    {
        if (Demo) return new { Items = Array.Empty<object>(), Scope = "demo", CanEdit = false };
        var context = await Demand("Oku", ct);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var items = await Store(c, context.customerAccess).List(hideClosed, ct);
        // For non-admins, if the user option is the boolean true, both amount fields are removed
        // from each item. A missing or non-bool value leaves them in place.
        if (!context.user.Admin)
        {
            using var system = _menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var options = await ErpUserCompanyOptionsReader.Read(system, context.user.Id, _menu.AktifSirket.Id,
                _settings.CommandTimeoutSeconds, ct);
            if (options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
                foreach (var item in items) { item.Remove("YurtDisiSevkiyatTutari"); item.Remove("YurtIciSevkiyatTutari"); }
        }
        // CanEdit is queried separately because Demand here only checked "Oku".
        return new
        {
            Items = items, Scope,
            CanEdit = await _identities.CustomerPermission(context.user, "Duzenle", ct, "22-2-3")
        };
    }

    internal async Task<object> Open(string kind, int id, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        var context = await Demand("Oku", ct);
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var item = await Store(c, context.customerAccess).Open(kind, id, ct);
        return new
        {
            Item = item, Scope,
            CanEdit = await _identities.CustomerPermission(context.user, "Duzenle", ct, "22-2-3")
        };
    }

    internal async Task<object> Save(ShippingPlanWrite input, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        // A null or empty scope becomes a 400 through the endpoint's ArgumentException mapping.
        if (string.IsNullOrEmpty(input.Scope)) throw new ArgumentException("Kullanıcı/şirket kapsamı eksik.");
        var context = await Demand("Duzenle", ct, input.Scope);
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The store receives a callback that repeats the permission and scope checks.
        await Store(c, context.customerAccess).Save(input, context.user.Id, context.user.DisplayName, ct,
            async () => {
                // The fresh customer access is compared to the one loaded earlier by their JSON
                // serializations. Any difference raises 409.
                var current = await Demand("Duzenle", ct, input.Scope);
                if (System.Text.Json.JsonSerializer.Serialize(current.customerAccess) !=
                    System.Text.Json.JsonSerializer.Serialize(context.customerAccess))
                    throw new CardRuleException("Kayıt sırasında erişim yetkileri değişti. Formu yeniden açın.", 409);
            });
        return new { saved = true };
    }
}
