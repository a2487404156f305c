/*
 * Holds the service's dependencies and the Access method the other methods call. Access loads the
 * ERP form state and checks company use plus the read and requested permissions for a program. It
 * then reads the user's and company's hidden-document and e-ledger settings from the system
 * database and returns them in an AccountingVoucherContext. Store builds the voucher store on a
 * caller's connection with that context.
 */
extern alias Platform;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using ExcelDataReader;
using Platform::BrivoVel.Application;
using Quantum.Shared;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>
    /// Voucher program used whenever no other program is given.
    /// </summary>
    private const string Program = "13-2-1";
    /// <summary>
    /// Prefix of transfer designer session kinds; the mode follows it.
    /// </summary>
    private const string TransferPrefix = "accounting-transfer-";
    private FormMenu erpForm;
    private ErpIdentityService erpIdentity;
    private ErpDatabaseSettings settings;
    private IConfiguration configuration;
    private AccountingVoucherSourceRules source;
    private SqlCompanyCatalog webDatabase;
#pragma warning disable CA1822
    private void VerifyAccountPlan()
    {
    }
#pragma warning restore CA1822

    public AccountingVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config,
        AccountingVoucherSourceRules source, SqlCompanyCatalog companies)
    {
        erpForm = menu;
        erpIdentity = identities;
        this.settings = settings;
        configuration = config;
        this.source = source;
        webDatabase = companies;
    }

    /// <summary>
    /// Demo is on when the database is not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    private async Task<AccountingVoucherContext> Access(string permission, CancellationToken ct, string accessProgram = Program)
    {
        // Demo mode refuses access to real accounting data with a 409.
        if (Demo) throw new CardRuleException("Örnek ortamda muhasebe mali kayıtları kapalıdır.", 409);
        // Loads the form state that the active user, company number and company below come from.
        await erpForm.YukleAsync(ct);
        ErpIdentity user = erpForm.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Read is always required alongside the requested permission, so asking for Ekle also
        // needs Oku on the same program.
        if (!await erpIdentity.CanUseCompanyAsync(user, erpForm.SirketNo, ct)
            || !await erpIdentity.CustomerPermission(user, "Oku", ct, accessProgram)
            || !await erpIdentity.CustomerPermission(user, permission, ct, accessProgram))
            throw new ErpAccessDeniedException();
        using var system = erpForm.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var users = await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,GizliBelgeOndeger FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        var companies = await SqlRowReader.Read(system, null, "SELECT GizliBelgeMuhasebelestirilsin,GizliBelgeYapisiFiiliGercekSeklindeOlsun,EdefterKullanicisi,EdefterGecisTarihi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", erpForm.AktifSirket.Id));
        // Single throws unless exactly one user row and one company row exist.
        var userRow = users.Single();
        var company = companies.Single();
        string companyCode = erpForm.SirketNo;
        int companyId = erpForm.AktifSirket.Id;
        var access = await erpIdentity.CustomersAsync(user, erpForm.SirketNo, ct, accessProgram);
        // Hidden documents are allowed only when the company posts them and the user is an admin
        // or has GizliBelgeKullanimi. Missing or null flags count as false.
        return new AccountingVoucherContext(companyCode, companyId, user.Id, user.DisplayName, access,
            Flag(company, "GizliBelgeMuhasebelestirilsin") && (user.Admin || Flag(userRow, "GizliBelgeKullanimi")),
            Flag(company, "GizliBelgeYapisiFiiliGercekSeklindeOlsun"), Flag(userRow, "GizliBelgeOndeger"), Flag(company, "EdefterKullanicisi"),
            company.GetValueOrDefault("EdefterGecisTarihi") as DateTime?, user.Admin);
    }

    private AccountingVoucherStore Store(SqlConnection c, AccountingVoucherContext context) =>
        new(c, context, settings.CommandTimeoutSeconds, source.Verify);
}
