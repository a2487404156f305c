/*
 * Gates listing, saving and deleting of material classification definitions behind per-operation
 * permission checks and a demo mode. Each entry point resolves a mode from the kind string,
 * demands permissions for the menu's active user and company, then hands the work to a store built
 * from the menu and settings. In demo mode only reads pass and lists come back empty. For
 * cost-centers and components, every write must carry a scope string that matches the current user
 * and company session.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using System.Xml.Serialization;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MaterialClassificationService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Demo applies when database settings are not configured or when Platform:ForceDemo is true.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    async Task<bool> Permission(MaterialClassificationMode mode, string operation, CancellationToken ct)
    {
        // In demo only "Oku" passes, and no user lookup happens. Otherwise the menu is loaded
        // first, so AktifKullanici and SirketNo are populated.
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user, operation, ct, mode.Program);
    }
    async Task Demand(MaterialClassificationMode mode, string operation, CancellationToken ct)
    {
        if (!await Permission(mode, operation, ct)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// A new store is created on each access.
    /// </summary>
    MaterialClassificationStore Store => new(menu, settings);
    /// <summary>
    /// The null-forgiving operators rely on the menu having been loaded by an earlier Permission
    /// call.
    /// </summary>
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";
    void CheckScope(MaterialClassificationMode mode, string? scope)
    {
        // A mismatch returns 409 so the client reopens the list. Other kinds skip this check.
        if (mode.Kind is "cost-centers" or "components" && scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409);
    }
    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var mode = MaterialClassification.Mode(kind);
        await Demand(mode, "Oku", ct);
        var items = Demo ? new List<Dictionary<string, object?>>() : await Store.List(mode, ct);
        // Outside demo, add needs "Ekle". For cost-centers and components it also needs "Duzenle":
        // a user with Ekle but no Duzenle on components gets add false and edit false.
        var g = !Demo; if (g) g = await Permission(mode, "Ekle", ct);
        if (mode.Kind is "cost-centers" or "components") { if (g) g = await Permission(mode, "Duzenle", ct); }
        return new { mode, items, scope = Demo ? "demo" : Scope, demo = Demo, permissions = new { add = g, edit = g && await Permission(mode, "Duzenle", ct), @delete = !Demo && await Permission(mode, "Cikar", ct) }, error = "" };
    }
    internal async Task<object> Save(string kind, MaterialClassificationSave input, CancellationToken ct)
        => new { id = (await SaveBatch(kind, new MaterialClassificationBatch([input]), ct)).Single() };
    internal async Task<int[]> SaveBatch(string kind, MaterialClassificationBatch batch, CancellationToken ct)
    {
        var mode = MaterialClassification.Mode(kind);
        // A batch needs 1–1000 non-null items, and positive ids must be unique. Ids of zero or
        // below may repeat.
        if (batch.Items == null || batch.Items.Length is < 1 or > 1000 || batch.Items.Any(x => x == null) || batch.Items.Where(x => x.Id > 0).GroupBy(x => x.Id).Any(g => g.Count() > 1))
            throw new CardRuleException("Toplu tanım listesi geçersiz.", 400);
        foreach (var item in batch.Items)
            MaterialClassification.Validate(item.Id, item.Code, item.Name, mode.Kind is "warehouses" or "cost-centers" or "components");
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Ekle", ct);
        // "Duzenle" is required for cost-centers and components, and for any batch that includes
        // an existing id.
        if (mode.Kind is "cost-centers" or "components" || batch.Items.Any(x => x.Id > 0)) await Demand(mode, "Duzenle", ct);
        if (mode.Kind == "components" && batch.Items.Any(x => x.Brm?.Length > 4000 || x.GrupKodu?.Length > 4000)) throw new CardRuleException("Bileşen birimi veya grup kodu geçersiz.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda tanım kaydı kapalıdır.", 409);
        // Every item must carry the current scope.
        foreach (var item in batch.Items) CheckScope(mode, item.Scope);
        return await Store.SaveBatch(mode, batch, ct);
    }
    internal async Task<object> Delete(string kind, MaterialClassificationDelete input, CancellationToken ct)
    {
        var mode = MaterialClassification.Mode(kind);
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Cikar", ct);
        CheckScope(mode, input.Scope);
        return await Store.Delete(mode, input, ct);
    }
}
/// <summary>
/// Per the checks above, an Id above zero targets an existing record. Brm and GrupKodu are
/// length-checked only for components.
/// </summary>
internal sealed record MaterialClassificationSave(int Id, string Version, string Code, string Name, int RehberSira = 0, bool BozukUrunAmbari = false, string Ozelkod1 = "", string Ozelkod2 = "", string Ozelkod3 = "", string Ozelkod4 = "", string Ozelkod5 = "", string CariHesapKodu = "", string EntegrasyonKodu = "", string? GrupKodu = null, string? Scope = null, string Brm = "");
internal sealed record MaterialClassificationBatch(MaterialClassificationSave[] Items);
internal sealed record MaterialClassificationDelete(int Id, string Version, string? Scope = null);
