/*
 * Serves the customer map: every public method except Options runs Access first, then opens a
 * company connection and delegates to a CustomerMapStore bound to it. Options also calls Access
 * first but reads the company map settings instead of opening a store. Access refuses demo mode,
 * loads the menu state, requires the Professional edition and checks read permission, plus edit
 * permission for saving. The Scope string ties responses to the current user and company, and Save
 * refuses input whose scope no longer matches. Information also queries the system database to
 * decide whether risk data may be returned.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerMapService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration, IErpEditionLicense edition)
{
    /// <summary>
    /// Demo mode applies when the database is not configured or when configuration forces it.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// For user 7 in company 3 this yields "7:3:customer-map".
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:customer-map";
    async Task<CustomerAccess> Access(bool edit, CancellationToken ct)
    {
        // The demo check runs before menu.YukleAsync, so demo mode never loads ERP state.
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek cari haritası açılamaz.", 409);
        await menu.YukleAsync(ct);
        if (!edition.Professional()) throw new CardRuleException("Cari Hesap Haritası Professional sürüm gerektirir.", 403);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-1-21");
        // Because && binds tighter than ||, the edit permission is queried only when edit is true
        // and read permission has already passed.
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "4-1-1")
            || edit && !await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "4-1-1")) throw new ErpAccessDeniedException();
        // More than 500 permitted codes or departments is rejected with 403 rather than queried.
        if (access.Codes.Count > 500 || access.Departments.Count > 500)
            throw new CardRuleException("Harita yetki kapsamı sınırı aşıldı.", 403);
        return access;
    }
    CustomerMapStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);
    internal async Task<object> Options(CancellationToken ct, string frameOrigin = "", Func<string>? resolveFrame = null)
    {
        await Access(false, ct);
        string key = await ErpMapCompanySettings.Read(menu, settings, ct);
        // With no key, frameOrigin is forced to "" and the resolver is never called. With a key,
        // the resolver's result wins, falling back to the passed value if there is no resolver or
        // it returns null.
        frameOrigin = key.Length > 0 ? resolveFrame?.Invoke() ?? frameOrigin : "";
        var scope = Scope;
        var frame = frameOrigin;
        var googleKey = key;
        bool mapAvailable = key.Length > 0;
        // Insert, edit and movement rights are reported to the client here, but Options itself
        // requires only read access.
        bool canInsert = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "4-1-1");
        bool canEdit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "4-1-1");
        bool canMovements = await identities.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct);
        return new { scope, frameOrigin = frame, googleKey, provider = "google", mapAvailable, permissions = new { canInsert, canEdit, canMovements }, notice = key.Length > 0 ? "Google Haritalar · Adres araması Google'a gönderilir." : "Şirketin Google Harita Web Anahtarı tanımlanmamış. Liste ve koordinat düzenleme kullanılabilir." };
    }
    internal async Task<object> List(string? search, int customer, CancellationToken ct)
    {
        // Validation runs before Access, so a search over 200 characters or a negative customer
        // fails with 400 without loading menu state.
        if ((search?.Length ?? 0) > 200 || customer < 0) throw new ArgumentException("Harita filtresi geçersiz.");
        var access = await Access(false, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await Store(c).List(access, search ?? "", customer, ct);
        // Each summary figure counts the returned rows by a single test: null ParentId, BranchId
        // above zero, or a non-group row whose coordinates CustomerMapRules.Located rejects.
        return new { rows, scope = Scope, summary = new { allMapped = rows.Count(r => r.ParentId == null), missingBranches = rows.Count(r => r.BranchId > 0), missingCards = rows.Count(r => !r.Group && !CustomerMapRules.Located(r.Latitude, r.Longitude)) } };
    }
    internal async Task<object> Location(int customer, int branch, CancellationToken ct)
    {
        var access = await Access(false, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        var point = await store.Location(customer, branch, access, ct);
        // For a branch, a second lookup with branch 0 supplies the customer's own location.
        // Otherwise parent is the same point.
        return new { point, parent = branch > 0 ? await store.Location(customer, 0, access, ct) : point, scope = Scope };
    }
    internal async Task<object> Save(CustomerMapLocationSave input, CancellationToken ct)
    {
        var access = await Access(true, ct);
        // The scope check follows Access but precedes opening a connection, so a stale scope costs
        // no database work.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Konumu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Save(input, access, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }
    internal async Task<object> Information(int customer, CancellationToken ct)
    {
        var access = await Access(false, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        object? point = await store.Location(customer, 0, access, ct);
        using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
        var rows = await SqlRowReader.Read(sys, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        // Requires exactly one user row. After that, admins always pass, and others pass unless
        // the flag is a true bool. For example, a non-admin with the flag set to true gets canRisk
        // false and a null risk.
        bool canRisk = rows.Count == 1 && (menu.AktifKullanici.Admin || rows[0].GetValueOrDefault("hidden") is not bool hidden || !hidden);
        return new
        {
            point,
            canRisk,
            risk = canRisk ? await store.Risk(customer, access, ct) : null
        };
    }
}
