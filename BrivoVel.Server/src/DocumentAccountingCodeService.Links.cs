/*
 * Serves the accounting link-code screens, in a cheque variant and a general variant, backed by
 * DocumentAccountingLinkStore. LinkAccess picks the program, demands company access and read
 * permission, and captures add, edit and delete rights. Links returns the rows with their account
 * code and name, plus lookup lists and a version for later saves. SaveLinks passes the edited set
 * to the store in one serializable transaction, and LinkAccounts searches the chart of accounts
 * for the picker.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

sealed partial class DocumentAccountingCodeService
{
    private async Task<DocumentAccountingLinkContext> LinkAccess(bool cheque, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda muhasebe bağlantı tanımları kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Each variant has its own permission program, so rights granted on one screen do not
        // carry over to the other.
        string program = cheque ? "13-1-8" : "13-1-4";
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, program)) throw new ErpAccessDeniedException();
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        var context = new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access);
        // The three rights are returned as flags rather than enforced here; each caller decides
        // which of them it needs.
        return new(context, await identities.CustomerPermission(user, "Ekle", ct, program),
            await identities.CustomerPermission(user, "Duzenle", ct, program),
            await identities.CustomerPermission(user, "Cikar", ct, program), program);
    }

    internal async Task<object> Links(bool cheque, CancellationToken ct)
    {
        var access = await LinkAccess(cheque, ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = new DocumentAccountingLinkStore(c, t, access, settings.CommandTimeoutSeconds, cheque);
        var rows = await store.Rows(ct);
        // Only project codes with Durumu=0 are offered.
        var projects = await SqlRowReader.Read(c, t, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu",
            settings.CommandTimeoutSeconds, ct, ("@company", access.User.Company));
        // Currencies are loaded only for the cheque variant; the general variant gets an empty
        // list.
        var currencies = cheque ? await SqlRowReader.Read(c, t, "SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru",
            settings.CommandTimeoutSeconds, ct) : [];
        var accounts = await SqlRowReader.Read(c, t, "SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@company", access.User.Company));
        var important = rows.Select(r =>
        {
            // Decimals become invariant strings, such as "1234.50", so the client receives the
            // exact value. A null HesapId is compared as 0.
            var values = r.ToDictionary(p => p.Key, p => p.Value is decimal d ? d.ToString(CultureInfo.InvariantCulture) : p.Value);
            var account = accounts.SingleOrDefault(a => Convert.ToInt32(a["Id"]) == Convert.ToInt32(r["HesapId"] ?? 0));
            values["HesapKodu"] = account?.GetValueOrDefault("Kod");
            values["HesapAdi"] = account?.GetValueOrDefault("Adi");
            return values;
        }).ToArray();
        // scope and version come from the store and the loaded rows, so the client can return them
        // with its changes.
        var result = new
        {
            title = cheque ? "Muhasebe Bağlantı Kodları (Çek-Senet)" : "Muhasebe Bağlantı Kodları",
            form = cheque ? "FormMuhasebeBaglantiKodlariCekSenet" : "FormMuhasebeBaglantiKodlari",
            scope = store.Scope,
            version = DocumentAccountingLinkStore.Version(rows),
            capabilities = new { add = access.Add, edit = access.Edit, delete = access.Delete },
            rows = important,
            projects,
            currencies
        };
        await t.CommitAsync(ct);
        return result;
    }

    internal async Task<object> SaveLinks(bool cheque, DocumentAccountingLinkSave input, CancellationToken ct)
    {
        var access = await LinkAccess(cheque, ct);
        // Saving needs at least one of the three rights; which changes each right allows is left
        // to the store.
        if (!access.Add && !access.Edit && !access.Delete) throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            await new DocumentAccountingLinkStore(c, t, access, settings.CommandTimeoutSeconds, cheque).Save(input, ct);
            await t.CommitAsync(ct);
            return new { success = true };
        }
        catch { await Rollback(t); throw; }
    }

    internal async Task<object> LinkAccounts(bool cheque, string search, CancellationToken ct)
    {
        var access = await LinkAccess(cheque, ct);
        // The picker is only for users who can add or edit links. The search uses the same LIKE
        // escaping as elsewhere, returns at most 150 accounts and runs outside any transaction.
        if (!access.Add && !access.Edit) throw new ErpAccessDeniedException();
        if (search.Length > 100) throw new ArgumentException("Hesap araması çok uzun.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null,
            "SELECT TOP(150) Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND (@search=N'' OR Kod LIKE @term OR Adi LIKE @term) ORDER BY Kod,Id",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@search", search),
            ("@term", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"));
        return new { accounts = rows };
    }

    /// <summary>
    /// Formats a decimal with the invariant culture and keeps its scale: 12.50m becomes "12.50".
    /// </summary>
    internal static string H(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
