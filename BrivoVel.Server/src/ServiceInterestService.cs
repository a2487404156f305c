/*
 * Gates reading and writing of service-interest rows behind ERP rights, in "settings" mode or
 * another mode. Each call first demands "Oku". In demo mode, List returns an empty payload and
 * Write refuses. Otherwise a company connection feeds a ServiceInterestStore bound to the current
 * user, the company and a per-user scope. Write also hands the store a callback that repeats the
 * rights checks inside the store's transaction.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server;

internal sealed class ServiceInterestService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
{
    /// <summary>
    /// Demo holds when the database settings are unconfigured or Platform:ForceDemo is true. Scope
    /// joins user id, company id and company number, e.g. "7:3:1:service-interest".
    /// </summary>
    private bool Demo => !settings.Configured || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(configuration, "Platform:ForceDemo"); private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:service-interest";
    private static string Program(string mode)
    {
        BrivoVel.Application.ServiceInterestRules.Table(mode);
        // Only settings gets its own program code, and every other mode shares one.
        return mode == "settings" ? "99-006" : "99-017";
    }

    private async System.Threading.Tasks.Task<bool> Permission(string mode, string field, System.Threading.CancellationToken ct)
    {
        Program(mode);
        // In demo mode only "Oku" is granted, so Ekle, Duzenle and Cikar report false without any
        // database access.
        if (Demo)
            return field == "Oku";
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (mode == "settings" && !user.Admin)
            return false;
        return await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
            && await identities.CustomerPermission(user, field, ct, Program(mode));
    }

    private async System.Threading.Tasks.Task Demand(string mode, string field, System.Threading.CancellationToken ct)
    {
        if (!await Permission(mode, field, ct))
            throw new ErpAccessDeniedException();
    }

    private ServiceInterestStore Store(Microsoft.Data.SqlClient.SqlConnection c) =>
        new(c, menu.SirketNo, settings.CommandTimeoutSeconds, Scope);

    internal async System.Threading.Tasks.Task<object> List(string mode, System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo)
            return new
            {
                ok = true,
                version = "",
                rows = System.Array.Empty<object>(),
                fields = BrivoVel.Application.ServiceInterestRules.Fields,
                loadedSecrets = System.Array.Empty<string>(),
                rights = new { canAdd = false, canEdit = false, canDelete = false },
                note = "Örnek ortamda ayarlar değiştirilmez."
            };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c);
        var raw = await store.Read(mode, null, ct);
        // The version is computed from the raw rows, before PublicRows shapes what the client
        // receives.
        var v = store.Version(mode, raw);

        return new
        {
            ok = true,
            version = v,
            rows = ServiceInterestStore.PublicRows(mode, raw),
            fields = BrivoVel.Application.ServiceInterestRules.Fields,
            loadedSecrets = mode == "settings"
                ? BrivoVel.Application.ServiceInterestRules.Fields
                    .Where(f => f.Type == "secret" && raw.FirstOrDefault()?.GetValueOrDefault(f.Field) is string s && s.Length > 0)
                    .Select(f => f.Field).ToArray()
                : System.Array.Empty<string>(),
            rights = new
            {
                canAdd = await Permission(mode, "Ekle", ct),
                canEdit = await Permission(mode, "Duzenle", ct),
                canDelete = mode == "rates" && await Permission(mode, "Cikar", ct)
            },
            note = mode == "settings"
                ? "Ayarlar seçili ERP veritabanında ortaktır. Boş bırakılan gizli alanlar korunur."
                : "Oranlar seçili ERP veritabanında ortaktır. Mevcut satırın tarihi ERP davranışı gereği korunur; farklı tarih için yeni satır ekleyin."
        };
    }

    internal async System.Threading.Tasks.Task<object> Write(string mode, string action, BrivoVel.Application.ServiceInterestCommand input, System.Threading.CancellationToken ct)
    {
        // Only Oku is demanded up front. The write rights are checked by the callback inside the
        // store's transaction.
        await Demand(mode, "Oku", ct);
        if (Demo)
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var system = menu.SistemBaglantisiOlustur();
        // The defaults file is read only for the "defaults" action, and any other action gets an
        // empty array.
        var defaults = action == "defaults"
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>[]>(
                await System.IO.File.ReadAllTextAsync(System.IO.Path.Combine(env.ContentRootPath, "Configuration", "interest-rate-defaults.json"), ct))
            : [];
        await Store(c).Write(mode, action, input, menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName,
            async (tx, field) =>
            {
                await ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici.Id, menu.SirketNo,
                    Program(mode), field, settings.CommandTimeoutSeconds, ct);
                if (mode == "settings")
                {
                    // Closing brackets in the system database name are doubled so it stays one
                    // quoted identifier, e.g. "a]b" becomes "[a]]b].dbo.".
                    var db = "[" + system.Database.Replace("]","]]") + "].dbo.";
                    // HOLDLOCK keeps the user row locked until the transaction ends, so the admin
                    // flag can't change between this check and the write.
                    var admin = (await SqlRowReader.Read(c, tx,
                        "SELECT AdminYetki FROM " + db + "Kullanicilar WITH(HOLDLOCK) WHERE ID=@user",
                        settings.CommandTimeoutSeconds, ct, ("@user", (object)menu.AktifKullanici.Id))).SingleOrDefault()
                        ?.GetValueOrDefault("AdminYetki");
                    // A missing row, a null flag or any value other than boolean true denies
                    // access.
                    if (admin is not true)
                        throw new ErpAccessDeniedException();
                }
            },
            defaults, ct);
        return new { ok = true };
    }
}
