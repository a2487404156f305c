/*
 * Runs material option-set reads and writes for the active user, company and period. Reads and
 * writes both call Authorize, then Run, which opens the company connection, starts a serializable
 * transaction, runs the store action and commits only if it returns. Writes also need the specific
 * operation right, and must send back the scope fingerprint given out by the last read, so that a
 * screen opened under another user, company or period is rejected. Demo mode blocks every call
 * except List, which returns an empty, read-only payload.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MaterialOptionSetService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration configuration;
    public MaterialOptionSetService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration) { this.menu = menu; this.identities = identities; this.settings = settings; this.configuration = configuration; }

    /// <summary>
    /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is set.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The fingerprint combines user id, company id, company code and period, so a change in any of
    /// them alters the scope.
    /// </summary>
    private string Scope => MaterialCardRules.Fingerprint(new Dictionary<string, string?> { ["user"] = menu.AktifKullanici.Id.ToString(), ["company"] = menu.AktifSirket.Id.ToString(), ["code"] = menu.SirketNo, ["year"] = menu.AktifDonem?.ToString() });
    private Task<bool> Can(string operation, CancellationToken ct) => identities.CustomerPermission(menu.AktifKullanici!, operation, ct, "1-1-15");

    private async Task Authorize(CancellationToken ct)
    {
        // The menu is loaded first because AktifKullanici and SirketNo are read from it.
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await Can("Oku", ct)) throw new ErpAccessDeniedException();
    }

    private async Task<object> Read(Func<MaterialOptionSetStore, Task<object>> read, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda özellik opsiyon seti kaydı kapalıdır.");
        await Authorize(ct);
        // The rights are sent back with the data so the client can enable its create, edit and
        // delete actions.
        bool create = await Can("Ekle", ct), update = await Can("Duzenle", ct), delete = await Can("Cikar", ct);
        object data = await Run(read, ct);
        return new { data, scope = Scope, permissions = new { create, update, delete }, simple = false };
    }

    private async Task<T> Run<T>(Func<MaterialOptionSetStore, Task<T>> action, CancellationToken ct)
    {
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        MaterialOptionSetStore store = new(connection, transaction, menu.SirketNo, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, settings.CommandTimeoutSeconds, ct);
        T result = await action(store);
        await transaction.CommitAsync(ct);
        return result;
    }

    private async Task<object> Mutate(string operation, string scope, Func<MaterialOptionSetStore, Task<object>> action, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda özellik opsiyon seti kaydı kapalıdır.");
        await Authorize(ct);
        if (!await Can(operation, ct)) throw new ErpAccessDeniedException();
        // The client's scope must equal the one computed now; otherwise the write is refused
        // before a connection is opened.
        if (scope != Scope) throw new CardRuleException("Kullanıcı, şirket veya dönem değişti. Ekranı yeniden açın.");
        try { return await Run(action, ct); }
        catch (SqlException exception) when (exception.Number == 547) { throw new CardRuleException("ERP bağlı kayıt denetimi nedeniyle işlem geri alındı."); }
        catch (SqlException exception) when (exception.Number == 1205) { throw new CardRuleException("Kayıt başka bir işlem tarafından kullanılıyor. Yenileyip tekrar deneyin."); }
    }

    internal Task<object> List(CancellationToken ct) => Demo ? Task.FromResult<object>(new { data = Array.Empty<object>(), scope = "demo", permissions = new { create = false, update = false, delete = false }, simple = true }) : Read(async store => await store.List(), ct);
    internal Task<object> Group(int group, CancellationToken ct) => Read(async store => await store.Group(group), ct);
    internal Task<object> Editor(int group, int feature, CancellationToken ct) => Read(store => store.Editor(group, feature), ct);
    /// <summary>
    /// An Id of 0 means a new group, which needs the Ekle right; any other Id needs Duzenle.
    /// </summary>
    internal Task<object> SaveGroup(MaterialOptionGroupInput input, CancellationToken ct) => Mutate(input.Id == 0 ? "Ekle" : "Duzenle", input.Scope, async store => new { id = await store.SaveGroup(input) }, ct);
    internal Task<object> SaveFeature(int group, MaterialOptionFeatureInput input, CancellationToken ct) => Mutate(input.Id == 0 ? "Ekle" : "Duzenle", input.Scope, async store => new { id = await store.SaveFeature(group, input) }, ct);
    /// <summary>
    /// Copying creates a group, so it needs Ekle, and it returns the new id.
    /// </summary>
    internal Task<object> CopyGroup(int group, MaterialOptionVersion input, CancellationToken ct) => Mutate("Ekle", input.Scope, async store => new { id = await store.Copy(group, input.Version) }, ct);
    /// <summary>
    /// Delete needs Cikar and returns the version from the store instead of an id.
    /// </summary>
    internal Task<object> Delete(int group, int feature, int detail, MaterialOptionVersion input, CancellationToken ct) => Mutate("Cikar", input.Scope, async store => new { version = await store.Delete(group, feature, detail, input.Version) }, ct);
}

internal sealed record MaterialOptionGroupInput(int Id, string Name, string Version, string Scope);
