/*
 * Guards customer movement transfer before any data is touched. It rejects demo mode and loads the
 * menu. It then requires an active user who is an administrator and may use the current company,
 * opens the company connection, and hands the request to CustomerTransferStore.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerTransferService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config)
{
    internal async Task<object> Run(CustomerTransferRequest input, bool execute, CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException(
                "Örnek ortamda cari hareket aktarımı yapılamaz.");
        }
        await menu.YukleAsync(ct);
        // A missing active user is treated as access denied and becomes 403.
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!user.Admin || !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }
        // The returned customer access is not used here.
        await identities.CustomersAsync(user, menu.SirketNo, ct, "4-2-16");
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new CustomerTransferStore(
            connection,
            menu.SirketNo,
            menu.AktifSirket!.Id,
            user.Id,
            user.DisplayName,
            settings.CommandTimeoutSeconds).Run(input, execute, ct);
    }
}
