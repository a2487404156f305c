/*
 * Checks permissions and the session before handing MRP requests to an MrpStore that runs on a
 * newly opened company connection. Each entry point first demands read permission for its mode and
 * then any operation-specific permissions. Write calls also reject a request whose Scope differs
 * from the current one, so clients must echo the Modu value returned by Definition. In demo mode
 * only reads are permitted, reads return empty results, and writes end in 409.
 */
using System.Data;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MrpService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Demo is on when database settings are not configured, or when Platform:ForceDemo is set to
    /// true.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The value joins user id, company id and company number with colons, so user 7, company 3 and
    /// number "01" give "7:3:01".
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// An unknown mode throws ArgumentException, which the endpoints turn into a 400 response.
    /// </summary>
    internal static string Program(string mode) => mode switch
    {
        "periodic" => "49-001", "requests" => "49-002", "plans" => "49-003", "v1" => "49-004", "needs" => "49-005",
        _ => throw new ArgumentException("MRP modu geçersiz.")
    };
    async Task<bool> Permission(string mode, string op, CancellationToken ct)
    {
        // Program runs before the demo check, so an invalid mode fails even in demo mode.
        var program = Program(mode);
        if (Demo) return op == "Oku";
        await menu.YukleAsync(ct);
        // Lacking company access throws instead of returning false, so it fails every operation,
        // including the optional flags built in Definition.
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(menu.AktifKullanici, op, ct, program);
    }
    async Task Demand(string mode, string op, CancellationToken ct)
    {
        if (!await Permission(mode, op, ct)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// A separate system connection is opened only to read the user's row, and it is disposed when
    /// this method returns. Single throws unless exactly one row matches. Because of the "is true"
    /// tests, a null or missing column counts as not set. Admins always get price access and
    /// hidden-document access.
    /// </summary>
    async Task<MrpStore> Store(SqlConnection c, CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
        var scope = menu.SirketNo;
        var user = menu.AktifKullanici.Id;
        var userName = menu.AktifKullanici.DisplayName;
        var storeScope = Scope;
        var access = await menu.CariYetkileriniYukleAsync(ct);
        return new MrpStore(c, new MrpContext(scope, user, userName, storeScope, access, menu.AktifKullanici.Admin, menu.AktifKullanici.UserName, menu.BolumNo ?? "",
            menu.AktifKullanici.Admin || row.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true,
            menu.AktifKullanici.Admin || row.GetValueOrDefault("GizliBelgeKullanimi") is true,
            row.GetValueOrDefault("RenkliSatirUygulansin") is not true), settings.CommandTimeoutSeconds);
    }
    internal async Task<object> Definition(string mode, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // These three extra Permission calls report flags to the client rather than demanding
        // them, and each call reloads the menu.
        var ekle = await Permission(mode, "Ekle", ct);
        var duz = await Permission(mode, "Duzenle", ct);
        var cikar = await Permission(mode, "Cikar", ct);
        var permissions = new { Ekle = ekle, Duzenle = duz, Cikar = cikar };
        if (Demo) return new { Modu = "demo", Yeni = true, Yetki = permissions, Depolar = Array.Empty<object>(), Hareketler = Array.Empty<object>() };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return new
        {
            Modu = Scope, Yeni = false, Yetki = permissions, FiyatYetkisi = store.CanPrices, RenkliSatir = store.ColorRows,
            Depolar = await store.Warehouses(ct), Kategoriler = await store.Categories(ct)
        };
    }
    internal async Task<object> Read(string mode, MrpQuery query, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // Validation runs before the demo check, so a malformed query is rejected in demo mode
        // too.
        MrpRules.Validate(query);
        if (Demo) return new { Kayitlar = Array.Empty<object>(), Toplamlar = Array.Empty<object>(), Sinirli = true, Modu = "demo" };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Read(mode, query, ct);
    }
    internal async Task<object> Lookup(string mode, string kind, string search, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) return new { Kayitlar = Array.Empty<object>(), Sinirli = false };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Lookup(kind, search, ct);
    }
    internal async Task<object> Save(string mode, MrpSave input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // For periodic, months with Id 0 and a quantity above zero need Ekle, and months with a
        // positive Id need Duzenle. For example, [{Id 0, Quantity 5}, {Id 12, Quantity 0}] demands
        // both. Null Months, or only new zero-quantity months, demand nothing beyond Oku.
        if (mode == "periodic")
        {
            if (input.Months?.Any(m => m.Id == 0 && m.Quantity > 0m) == true) await Demand(mode, "Ekle", ct);
            if (input.Months?.Any(m => m.Id > 0) == true) await Demand(mode, "Duzenle", ct);
        }
        else await Demand(mode, input.Id > 0 ? "Duzenle" : "Ekle", ct);
        // In demo mode, Permission is false for everything except Oku, so most demo saves fail
        // earlier with 403. Only those that passed read alone reach this 409.
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Save(mode, input, ct);
    }
    internal async Task<object> Command(string mode, MrpCommand input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // Delete needs Cikar and every other action needs Duzenle. Conversions also need read and
        // add rights on plans.
        await Demand(mode, input.Action == "delete" ? "Cikar" : "Duzenle", ct);
        if (input.Action is "convert" or "bulk-convert")
        {
            await Demand("plans", "Oku", ct);
            await Demand("plans", "Ekle", ct);
        }
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Command(mode, input, ct);
    }
    internal async Task<object> Work(MrpWork input, bool preview, CancellationToken ct)
    {
        await Demand("plans", "Oku", ct);
        // A preview needs only read access on plans, while a real run needs Cikar when undoing and
        // Duzenle otherwise.
        if (!preview) await Demand("plans", input.Undo ? "Cikar" : "Duzenle", ct);
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await (await Store(c, ct)).Work(input, preview, ct);
    }
}
