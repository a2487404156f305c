/*
 * Prepares a multi-voucher copy from the current company's database into another company or
 * database. It loads and checks the selected source vouchers, their lines and accounts while still
 * on the source database, then switches the shared connection to the target database. There it
 * validates access, dates, e-ledger rules, duplicates, account codes, currencies and references.
 * It returns the gathered data as one payload, and the connection is always switched back to the
 * source database.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using ExcelDataReader;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherStore
{
    /// <summary>
    /// Validates the selection and target, reads everything from the source, checks it all against
    /// the target, and returns the payload; any failed rule throws, mostly with status 409.
    /// </summary>
    public async Task<object> Copy(int[] ids, AccountingTransferTarget target, CancellationToken ct)
    {
        // Accepts 1 to 100 positive, distinct ids. For example, [3,3] fails because 1 distinct
        // value is not 2, and [0] fails because 0 is not positive.
        if (ids == null || ids.Length < 1 || ids.Length > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("1–100 farklı fiş seçin.");
        // Only the same database and the same company together are rejected; the same database
        // with another company is allowed.
        if (target.Database == connection.Database && target.Context.Company == context.Company)
            throw new ArgumentException("Kaynak ve hedef şirket aynı olamaz.");
        var sourceDatabase = connection.Database;
        var source = new List<Dictionary<string, object>>();
        var sourceDetails = new List<List<Dictionary<string, object>>>();
        var accounts = new Dictionary<int, Dictionary<string, object>>();
        // Currency definitions are read here, before the database switch, so they come from the
        // source database.
        var currencies = await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri", ct);
        // Vouchers are processed in ascending id order, so the source list and its lines list stay
        // index-aligned in that order.
        foreach (var id in ids.Order())
        {
            var d = await Header(id, ct);
            if (d.GetValueOrDefault("SirketAktarildi") is bool transferred && transferred) throw new CardRuleException($"Seçilen fiş daha önce aktarılmış: {S(d, "No")}", 409);
            await GuardDate(Convert.ToDateTime(d["Tarih"]), ct);
            source.Add(d);
            var lines = await Details(id, ct);
            sourceDetails.Add(lines);
            // Collects both the line account and the counter account, skipping values of 0 or
            // below. Each account is fetched from the source chart once, scoped to the source
            // company, and held with HOLDLOCK.
            foreach (var accountId in lines.SelectMany(l => new[] { I(l, "HesapId"), I(l, "KarsiHesap") }).Where(i => i > 0).Distinct())
                if (!accounts.ContainsKey(accountId))
                    accounts[accountId] = (await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", accountId), ("@company", context.Company))).SingleOrDefault()
                        ?? throw new CardRuleException("Kaynak muhasebe hesabı bulunamadı.", 409);
        }
        // From here on, every query on the shared connection runs against the target database
        // until the finally block.
        await UseDatabase(target.Database, ct);
        try
        {
            // The target store shares the connection and the current transaction but uses the
            // target context, so its checks apply the target company's rules.
            var targetStore = new AccountingVoucherStore(connection, target.Context, findMappingLookupCache, findDestinationAccountCache) { transaction = transaction };
            var targetAccounts = new List<object>();
            for (var voucherIndex = 0; voucherIndex < source.Count; voucherIndex++)
            {
                var d = source[voucherIndex];
                // Department and hidden-document context are judged by the target context, not the
                // source one.
                if (!target.Context.Department(d["BolumKodu"]) || d.GetValueOrDefault("GizliBelge") is bool hidden && hidden && !target.Context.CanHidden) throw new ErpAccessDeniedException();
                await targetStore.GuardDate(Convert.ToDateTime(d["Tarih"]), ct);
                await targetStore.Reference("Bolumler", "BolumKodu", d["BolumKodu"], ct, true);
                AccountingVoucherRules.DemandELedger(target.Context.ELedger, target.Context.ELedgerStart, Convert.ToDateTime(d["Tarih"]), I(d, "Turu"), S(d, "BelgeNo"), d.GetValueOrDefault("EdefterBelgeYok") is bool noDoc && noDoc, d.GetValueOrDefault("EDefterBelgeTuru") == null ? null : I(d, "EDefterBelgeTuru"), S(d, "EdefterBelgeNo"), d.GetValueOrDefault("EdefterBelgeTarihi") as DateTime?, d.GetValueOrDefault("EdefterOdemeKaydiDegil") is bool nonPayment && nonPayment, d.GetValueOrDefault("EdefterOdemeTuru") == null ? null : I(d, "EdefterOdemeTuru"));
                // UPDLOCK and HOLDLOCK keep the checked key range locked for the rest of the
                // transaction, so the absence of a duplicate number and type stays true.
                var duplicate = await targetStore.Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Turu=@type", ct, ("@company", target.Context.Company), ("@no", d["No"]), ("@type", d["Turu"]));
                if (duplicate.Count > 0) throw new CardRuleException($"Hedef şirkette aynı tür ve numarada fiş var: {S(d, "No")}", 409);
            }
            // Accounts are matched by code in code order, not by source id.
            var mappingValues = accounts.Values.OrderBy(a => S(a, "Kod"));
            foreach (var account in mappingValues)
            {
                var found = await targetStore.Rows("SELECT * FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", target.Context.Company), ("@code", account["Kod"]));
                // Fails when a code matches more than one target row, or matches none while
                // account creation is off. With no match and creation on, the account is left for
                // later creation and only the empty match list is recorded.
                if (found.Count > 1 || found.Count == 0 && !target.CreateAccounts) throw new CardRuleException($"Hedef hesap bulunamadı veya birden fazla: {S(account, "Kod")}", 409);
                if (found.Count > 0) await targetStore.Account(S(account, "Kod"), ct);
                targetAccounts.Add(new dr<object, List<Dictionary<string, object>>>(account["Kod"], found));
            }
            // Every distinct currency value on the lines must exist in the source table, and its
            // central bank code must equal the one in the target table.
            var mapped = sourceDetails.SelectMany(d => d).Select(d => I(d, "DovizTuru")).Distinct();
            foreach (var currencyId in mapped)
            {
                var sourceCurrency = currencies.SingleOrDefault(c => I(c, "DovizTuru") == currencyId);
                if (sourceCurrency == null) throw new CardRuleException("Kaynak döviz tanımı bulunamadı.", 409);
                var matching = await targetStore.Rows("SELECT MerkezBankasıKodu FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id", ct, ("@id", currencyId));
                var destinationCurrency = matching.SingleOrDefault();
                if (destinationCurrency == null || S(sourceCurrency, "MerkezBankasıKodu") != S(destinationCurrency, "MerkezBankasıKodu")) throw new CardRuleException("Hedef döviz kodu eşleşmiyor; tutarlar tahminle aktarılmadı.", 409);
                targetAccounts.Add(new ds<int, Dictionary<string, object>, Dictionary<string, object>>(currencyId, sourceCurrency, destinationCurrency));
            }
            foreach (var d in sourceDetails.SelectMany(d => d))
            {
                // Runs once per line without deduplication, so the same project or cost-center id
                // may be passed more than once.
                targetAccounts.Add((await TransferReference("ProjeKodlari", I(d, "ProjeKoduId"), sourceDatabase, target, ct)).Item2);
                targetAccounts.Add((await TransferReference("MasrafMerkezleri", I(d, "MasrafMerkeziId"), sourceDatabase, target, ct)).Item2);
                // An empty warehouse code skips the check.
                if (S(d, "AmbarKodu") != "") await targetStore.Reference("MalzemeAmbarlari", "AmbarKodu", d["AmbarKodu"], ct, true);
            }
            dt<string, List<Dictionary<string, object>>, List<List<Dictionary<string, object>>>, Dictionary<int, Dictionary<string, object>>, List<object>, int, string, string, bool> payload = new(sourceDatabase, source, sourceDetails, accounts, targetAccounts, target.Id, target.Database, target.Context.Scope, target.CreateAccounts);
            return payload;
        }
        finally
        {
            // Restores the source database even when a check above throws, so the store's own
            // connection is not left on the target.
            await UseDatabase(sourceDatabase, ct);
        }
    }
}
