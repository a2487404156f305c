/*
 * Finds transfer target companies and runs voucher transfers to them. Target turns a row of
 * dbo.VeriAktarimSirketleri into a target context: its connection string must point to the same
 * SQL server as the source and name a database, exactly one authorized company must resolve to
 * that server and database, and the user needs add rights. Targets lists the valid rows by calling
 * Target for each one and skipping those that fail. Transfer previews or executes on the source
 * connection with the resolved target.
 */
extern alias Platform;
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
    private async Task<AccountingTransferTarget> Target(int id, AccountingVoucherContext sourceContext, CancellationToken ct)
    {
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A missing target row is treated as no access.
        var row = (await SqlRowReader.Read(c, null, "SELECT Id,SirketAdi,SirketKodu,ConnectionString,AktarimStokAc FROM dbo.VeriAktarimSirketleri WHERE Id=@id", settings.CommandTimeoutSeconds, ct, ("@id", id)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        SqlConnectionStringBuilder source = new(c.ConnectionString), builder;
        // A connection string the builder cannot parse becomes a 409 rule error.
        try { builder = new SqlConnectionStringBuilder(Convert.ToString(row["ConnectionString"])!); }
        catch (ArgumentException) { throw new CardRuleException("Hedef şirket SQL bağlantı tanımı desteklenmiyor. Aktarım kaydı oluşturulmadı.", 409); }
        // Source and target must share the data source and the target must name a database;
        // otherwise the transfer is refused with 409.
        if (!string.Equals(source.DataSource, builder.DataSource, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new CardRuleException("Ayrı SQL sunucusuna aktarım tek transaction ile doğrulanamadı. Kısmi mali kayıt oluşturulmadı.", 409);
        CompanyChoice? choice = null;
        // Candidates are the user's authorized companies with the row's company code. Each one's
        // connection is resolved and compared case-insensitively with the target server and
        // database.
        foreach (var candidate in from company in await erpForm.YetkiliSirketlerAsync(ct) where company.Code == Convert.ToString(row["SirketKodu"]) select company)
        {
            var (connectionString, _) = await webDatabase.ResolveAsync(candidate.Id, ct);
            SqlConnectionStringBuilder candidateBuilder = new(connectionString);
            if (string.Equals(candidateBuilder.DataSource, builder.DataSource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidateBuilder.InitialCatalog, builder.InitialCatalog, StringComparison.OrdinalIgnoreCase))
            {
                // Two matching companies make the target ambiguous and raise 409.
                if (choice != null) throw new CardRuleException("Hedef şirket/dönem tanımı belirsiz.", 409);
                choice = candidate;
            }
        }
        // No match, or no Ekle on the voucher program, denies access.
        if (choice == null || !await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, Program)) throw new ErpAccessDeniedException();
        bool copyStock = row["AktarimStokAc"] is true;
        // When AktarimStokAc is true, the user also needs Ekle on 13-1-1.
        if (copyStock && !await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, "13-1-1")) throw new ErpAccessDeniedException();
        // Customer access is computed again for the target company code.
        var access = await erpIdentity.CustomersAsync(erpForm.AktifKullanici, choice.Code, ct, Program);
        using var s = erpForm.SistemBaglantisiOlustur();
        await s.OpenAsync(ct);
        var companySettings = (await SqlRowReader.Read(s, null, "SELECT GizliBelgeMuhasebelestirilsin,GizliBelgeYapisiFiiliGercekSeklindeOlsun,EdefterKullanicisi,EdefterGecisTarihi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", choice.Id))).Single();
        // The target context copies the source one and replaces the company, access and company
        // settings. CanHidden needs both the source right and the target company's posting flag.
        AccountingVoucherContext context = sourceContext with
        {
            Company = choice.Code,
            CompanyId = choice.Id,
            Access = access,
            CanHidden = sourceContext.CanHidden && companySettings["GizliBelgeMuhasebelestirilsin"] is true,
            TriState = companySettings["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] is true,
            ELedger = companySettings["EdefterKullanicisi"] is true,
            ELedgerStart = companySettings["EdefterGecisTarihi"] as DateTime?
        };
        return new AccountingTransferTarget(id, Convert.ToString(row["SirketAdi"])!, builder.InitialCatalog, context, copyStock);
    }

    internal async Task<object> Targets(CancellationToken ct)
    {
        // Listing targets needs Duzenle on the voucher program.
        var ctx = await Access("Duzenle", ct, AccountingVoucherService.Program);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT Id FROM dbo.VeriAktarimSirketleri ORDER BY SirketAdi,Id", settings.CommandTimeoutSeconds, ct);
        List<object> items = [];
        foreach (var row in rows)
        {
            // Targets that resolve to the current company are left out. Rows failing with access
            // denial or a rule error are skipped silently, while other exceptions still propagate.
            try { var target = await Target(AccountingVoucherStore.I(row, "Id"), ctx, ct); if (target.Context.CompanyId != ctx.CompanyId) items.Add(new { id = target.Id, name = target.Name, company = target.Context.Company, stock = target.CreateAccounts }); }
            catch (Exception error) when (error is ErpAccessDeniedException or Platform::BrivoVel.Application.CardRuleException) { }
        }
        return new { items, warning = "Yalnız erişim izniniz bulunan ve aynı SQL sunucusunda atomik aktarımı destekleyen hedefler listelenir." };
    }

    internal async Task<object> Transfer(AccountingVoucherTransfer input, bool execute, CancellationToken ct)
    {
        var ctx = await Access("Duzenle", ct, AccountingVoucherService.Program);
        // Target is resolved on every call, so preview and execute both recheck all its rules.
        var target = await Target(input.TargetId, ctx, ct);
        using var c = erpForm.SirketBaglantisiOlustur();
        // Execute returns only ok, while preview returns the store's result.
        if (execute) { await c.OpenAsync(ct); await Store(c, ctx).Transfer(input, target, ct); return new { ok = true }; }
        await c.OpenAsync(ct);
        return await Store(c, ctx).TransferPreview(input, target, ct);
    }

}
