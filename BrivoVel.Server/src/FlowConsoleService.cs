/*
 * Builds a read-only document-flow report for the active user and company. It validates the
 * filter, loads the menu and refuses to run without a configured ERP connection or in forced demo
 * mode. It then checks read permissions, reads user and company options from the system database,
 * derives a FlowConsoleScope, reads the data through FlowConsoleStore on the company connection
 * and calculates the result. Cash and bank documents in the result are then opened through their
 * services, and the result is returned with the applied filter, a UTC timestamp and a cache key.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
namespace BrivoVel.Server;

internal sealed class FlowConsoleService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, CashService cash, CashSourceRules cashRules, BankService bank, ILogger<FlowConsoleService> logger)
{
    internal async Task<object> Report(Application.FlowConsoleFilter filter, CancellationToken ct)
    {
        Application.FlowConsoleRules.Validate(filter);
        await menu.YukleAsync(ct);
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new Application.CardRuleException("Akış doğrulaması için ERP bağlantısı gereklidir. Örnek veriler gerçek akış olarak gösterilmez.", 409);
        ErpIdentity user = menu.AktifKullanici;
        // A Kind of "sales" maps to program "2" and any other Kind to "3". For example, sales
        // checks 2-2-4, 2-2-3, 2-2-2, 2-2-1 and 4-2-5.
        string program = filter.Kind == "sales" ? "2" : "3";
        foreach (string menuProgram in new[] { program + "-2-4", program + "-2-3", program + "-2-2", program + "-2-1", "4-2-5" })
        {
            // CustomersAsync is awaited for each program before its permission check, and its
            // result is discarded.
            await identities.CustomersAsync(user, menu.SirketNo, ct, menuProgram);
            // A single missing read permission aborts the whole report.
            if (!await identities.CustomerPermission(user, "Oku", ct, menuProgram)) throw new ErpAccessDeniedException();
        }
        var access = await identities.CustomerScopeAsync(user, menu.SirketNo, ct);
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        // Non-admin users whose price and amount fields are closed are rejected outright, so they
        // never get a partial report.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        bool salesReturns = options.Company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is true;
        bool purchaseReturns = options.Company.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is true;
        // Only the option for the filter's own kind matters here. When those returns are shown on
        // the other side, invoice and dispatch returns require read permission on the opposite
        // program's 2-1 and 2-2 menus. Otherwise they are visible without a check. For example, a
        // purchase report with its option set checks 2-2-1 and 2-2-2.
        bool moved = filter.Kind == "sales" ? salesReturns : purchaseReturns;
        string other = filter.Kind == "sales" ? "3" : "2";
        bool invoiceReturns = !moved || await identities.CustomerPermission(user, "Oku", ct, other + "-2-1");
        bool dispatchReturns = !moved || await identities.CustomerPermission(user, "Oku", ct, other + "-2-2");
        // Credit permission is checked for both kinds.
        bool credit = await identities.CustomerPermission(user, "Oku", ct, "2-2-14");
        var context = new FlowConsoleScope(
            menu.SirketNo,
            access,
            user.Id,
            !user.Admin && options.Company.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true,
            !user.Admin && options.Company.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true,
            options.Company.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true,
            salesReturns,
            purchaseReturns,
            invoiceReturns,
            dispatchReturns,
            credit);
        using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new FlowConsoleStore(connection, context, settings.CommandTimeoutSeconds);
        Application.FlowConsoleData data;
        try { data = await store.Read(filter, ct); }
        catch (SqlException exception)
        {
            // LastTable and LastPhase record how far the store got before the failure. The rethrow
            // lets the endpoint turn the error into a 503.
            logger.LogWarning(
                "Web App akış okuması tamamlanamadı. Tablo: {Table}, Aşama: {Phase}, SQL: {SqlNumber}, Kullanıcı: {UserId}, Şirket: {CompanyId}",
                store.LastTable,
                store.LastPhase,
                exception.Number,
                user.Id,
                menu.AktifSirket.Id);
            throw;
        }
        Application.FlowConsoleResult result = Application.FlowConsoleRules.Calculate(filter, data);
        // Documents are opened one at a time after calculation, and any exception from these calls
        // stops the report.
        foreach (Application.FlowDocument document in result.Documents.Where(d => d.Stage is "cash" or "bank"))
        {
            if (document.Stage == "cash")
                await cash.OpenDocument(document.AccountId, document.Id, cashRules, ct, false, true);
            else await bank.OpenVoucher(document.Id, document.Type, ct, true, false);
        }
        // cacheKey joins the user id, the active company id and the company number, for example
        // "7:3:01".
        return new { result, appliedFilter = filter, generatedAt = DateTimeOffset.UtcNow, cacheKey = $"{user.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}", scope = "Salt okunur · Tüm tutarlar TL · Dönemdeki belgelerin bağlı zincirleri · Tahsilat/ödeme yalnız açık kayıt kanıtıyla doğrulanır." };
    }
}
