/*
 * Guards material count operations. Access checks demo mode, the active user, the company and a
 * permission under a fixed program key, then snapshots the user and company into a context. With
 * runs a caller's store action on a fresh company connection with that context and the working
 * date, and first verifies the count source rules for writes. Definition reports which actions the
 * user may take.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Sayım yetkisi malzeme belgesi yetkisinden ayrıdır.
internal sealed class MaterialCountService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config,
    IWebHostEnvironment environment,
    ErpWorkingDate workingDate)
{
    private const string Program = "1-2-3";

    /// <summary>
    /// Demo applies when the ERP database is not configured or the Platform:ForceDemo setting is
    /// true.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    private async Task<MaterialCountContext> Access(string permission, CancellationToken ct)
    {
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda ERP sayım verisi bulunmuyor; mali kayıt yapılmaz.", 409);
        }
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // The Number permission is granted by either add or edit rights; any other name is checked
        // as given.
        var allowed = permission == "Number"
            ? await identities.CustomerPermission(user, "Ekle", ct, Program) ||
              await identities.CustomerPermission(user, "Duzenle", ct, Program)
            : await identities.CustomerPermission(user, permission, ct, Program);
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !allowed)
        {
            throw new ErpAccessDeniedException();
        }
        // Values are copied into the context so the store works from one fixed snapshot of user,
        // company and customer scope.
        var companyNo = menu.SirketNo;
        var companyId = menu.AktifSirket.Id;
        var userId = user.Id;
        var userName = user.DisplayName;
        var admin = user.Admin;
        var scope = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        return new(companyNo, companyId, userId, userName, admin, scope);
    }

    // ERP tarihi motor sınırında okunur; aynı işlemde servise yalnız kapalı anlık görüntü geçer.
    internal async Task<object> With(
        string permission, Func<MaterialCountStore, Task<object>> action,
        CancellationToken ct, bool write = false)
    {
        var context = await Access(permission, ct);
        if (write)
        {
            // Writes are refused with this message unless the rules file in the Configuration
            // folder verifies; reads skip the check.
            new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath, "Configuration"))
                .Verify("material-count-rules.json", 15,
                    "ERP sayım kaynakları değişmiş veya doğrulanamıyor. Aktarım ve testler güncellenmeden işlem yapılamaz.",
                    false);
        }
        var date = await workingDate.Read(ct);
        // The connection lives only until action completes, so the store it receives must not be
        // kept afterwards.
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A disabled working date is passed as null.
        return await action(new(
            c, context, settings.CommandTimeoutSeconds,
            date.Enabled ? date.Date : null));
    }

    internal async Task<object> Definition(CancellationToken ct)
    {
        var add = false;
        var edit = false;
        var delete = false;
        // In demo mode no access check runs and all three flags stay false; otherwise Access
        // throws unless the user has read rights.
        if (!Demo)
        {
            await Access("Oku", ct);
            add = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program);
            edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program);
            delete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, Program);
        }
        return new
        {
            Name = "Malzeme Sayımları",
            Demo,
            Permissions = new { Add = add, Edit = edit, Delete = delete }
        };
    }
}

internal sealed record MaterialCountListRequest(
    int WarehouseId,
    DateTime Date,
    bool ExcludeServices,
    bool ActiveOnly,
    string[] CategoryCodes);
