/*
 * Reads accounting ledger data for one account or all accounts and runs guarded batch and
 * single-voucher operations on accounting vouchers. An account read returns either running-balance
 * movement rows or, for a given year, per-month totals in one currency. Batch and delete
 * operations follow a preview-then-execute pattern. A preview runs every guard inside a
 * serializable transaction and returns a version string built from the vouchers, their lines and
 * their linked rows. An execute recomputes that version in a new serializable transaction and
 * proceeds only if it still matches. The shared transaction field is set for the length of each
 * transaction and cleared in finally.
 */
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherStore
{
    internal async Task<object> AccountRead(
        string code, int? year, string currency, CancellationToken ct)
    {
        // Code must be non-null and at most 100 characters, and year, if given, must be 1900–2100.
        // A yearly view needs a non-blank code, so an empty code (all accounts) is only valid
        // without a year.
        if (code is not { Length: <= 100 } || year is < 1900 or > 2100
            || year.HasValue && string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Hesap kodu veya yıl geçersiz.");

        bool all = code.Length == 0;
        // For a specific code the account must exist in the current company, otherwise the 404
        // error is raised; for all accounts it stays an empty dictionary.
        Dictionary<string, object?> account = all ? [] :
            (await Rows("SELECT Id,Kod,Adi,HesapTuru FROM dbo.MuhasebeHesapPlani " +
                "WHERE SirketKodu=@company AND Kod=@code", ct,
                ("@company", context.Company), ("@code", code))).SingleOrDefault() ??
            throw new CardRuleException("Muhasebe hesabı bulunamadı.", 404);

        // Rows match every account, the exact code, or, when the account is a parent (HesapTuru
        // below 2), any child code that starts with it and is followed by a separator. For code
        // "120", "120.01" and "120 A" match but "1201" does not. Rows outside the user's
        // visibility, department or hidden-document rights are dropped after the query.
        List<Dictionary<string, object?>> raw = (await Rows(
            "SELECT d.*,a.Kod HesapKodu,a.Adi HesapAdi,f.No,f.BelgeNo,f.Aciklama FisAciklama," +
            "f.YevmiyeNo,\r\n  f.BolumKodu FisBolumKodu,f.GizliBelge FisGizliBelge,m.Adi MasMerAdi," +
            "p.Adi ProjeAdi,c.MerkezBankasıKodu DovizTuruYazi\r\nFROM dbo.MuhasebeFisDetaylari d " +
            "JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu\r\n" +
            "JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu\r\n" +
            "LEFT JOIN dbo.MasrafMerkezleri m ON m.Id=d.MasrafMerkeziId AND m.SirketKodu=d.SirketKodu\r\n" +
            "LEFT JOIN dbo.ProjeKodlari p ON p.Id=d.ProjeKoduId AND p.SirketKodu=d.SirketKodu\r\nLEFT JOIN dbo.Dovizturleri c ON c.DovizTuru=d.DovizTuru\r\nWHERE d.SirketKodu=@company " +
            "AND (@all=1 OR a.Kod=@code OR @parent=1 AND LEFT(a.Kod,LEN(@code))=@code " +
            "AND SUBSTRING(a.Kod,LEN(@code)+1,1) IN('.',',','-',' ','(',')','*','_'))\r\nORDER BY d.Tarih,d.Id",
            ct, ("@company", context.Company), ("@all", all), ("@code", code),
            ("@parent", account.GetValueOrDefault("HesapTuru") is not null
                && I(account, "HesapTuru") < 2))).Where(r =>
            context.Visible(r) && context.Department(r["FisBolumKodu"])
            && (context.CanHidden || r["FisGizliBelge"] is not true)).ToList();
        // The limit is checked after scope filtering, and no partial result is returned when it is
        // exceeded.
        if (raw.Count > 50000) throw new CardRuleException(
            "Hesap 50.000 hareket sınırını aşıyor. Kısmi bakiye gösterilmedi.");

        if (year.HasValue)
        {
            // Rows without a DateTime Tarih are left out of the monthly view.
            AccountingAccountMovement[] movements = raw.Where(
                r => r["Tarih"] is DateTime).Select(
                r => new AccountingAccountMovement(
                    (DateTime)r["Tarih"]!, N(r, "Borc"), N(r, "Alacak"),
                    N(r, "DovizTutari"), I(r, "DovizTuru"),
                    S(r, "DovizTuruYazi"))).ToArray();
            string[] currencies = AccountingAccountRules.Currencies(
                movements, year.Value);
            // A requested currency must appear among the account's currencies for that year; an
            // empty request falls back to the first one, or to "" when there are none.
            if (!string.IsNullOrEmpty(currency) && !currencies.Contains(currency))
                throw new ArgumentException(
                    "Seçilen döviz bu hesabın hareketlerinde bulunamadı.");
            currency = string.IsNullOrEmpty(currency)
                ? currencies.FirstOrDefault() ?? "" : currency;
            AccountingMonth[] months = AccountingAccountRules.Monthly(
                movements, year.Value, currency);
            return new { account = Exact(account), year = year.Value, currency, currencies,
                months = months.Select(r => Exact(new Dictionary<string, object?> {
                    ["Id"]=r.Index,["Ay"]=r.Month,["Borc"]=r.Debit,["Alacak"]=r.Credit,
                    ["Fark"]=r.Difference,["Bakiye"]=r.Balance,["DovizBorc"]=r.ForeignDebit,
                    ["DovizAlacak"]=r.ForeignCredit,["DovizFark"]=r.ForeignDifference,
                    ["DovizBakiye"]=r.ForeignBalance })) };
        }

        // The running balance follows the query's Tarih, Id order. Debits 100 then 30 with a
        // credit of 50 give Bakiye 100, 130, 80.
        decimal balance = 0;
        foreach (var r in raw)
        {
            balance += N(r, "Borc") - N(r, "Alacak");
            r["Bakiye"] = balance;
            r["TurAdi"] = AccountingVoucherRules.Types.GetValueOrDefault(I(r, "Turu"), "");
            // The scope columns were only needed for filtering and are removed before the rows are
            // returned.
            r.Remove("FisBolumKodu");
            r.Remove("FisGizliBelge");
        }
        return new { account = Exact(account), rows = raw.Select(Exact) };
    }

    private static int[] BatchIds(AccountingVoucherBatch input)
    {
        // Ids must be 1–100 distinct positive values. Sorting them gives preview and execute the
        // same processing order, so their versions can be compared.
        if (input.Ids is not { Length: >= 1 and <= 100 } ||
            input.Ids.Any(id => id <= 0) || input.Ids.Distinct().Count() != input.Ids.Length)
            throw new ArgumentException("1–100 farklı fiş seçin.");
        if (input.Operation is not ("delete" or "merge" or "ledger-ready" or "ledger-pending"))
            throw new ArgumentException("Toplu işlem geçersiz.");
        return input.Ids.Order().ToArray();
    }

    private void BatchPermission(AccountingVoucherBatch input)
    {
        // A non-admin may only merge a single voucher; every other operation, or a merge of
        // several vouchers, is denied.
        if (!context.Admin &&
            (input.Operation != "merge" || input.Ids.Length > 1)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Collects for each voucher, in sorted id order, the header, lines and delete link graph read
    /// under the current transaction, running the guards for the operation on the way. The result
    /// feeds Version, so any change to these rows changes the version.
    /// </summary>
    private async Task<List<object>> BatchState(AccountingVoucherBatch input, CancellationToken ct)
    {
        List<object> states = [];
        foreach (int id in BatchIds(input))
        {
            Dictionary<string, object?> header = await Header(id, ct);
            List<Dictionary<string, object?>> lines = await Details(id, ct);
            // Delete and merge check the existing voucher, while the ledger flag operations only
            // check the voucher date.
            if (input.Operation is "delete" or "merge") await GuardExisting(header, ct);
            else await GuardDate(Convert.ToDateTime(header["Tarih"]), ct);
            object? graph = null;
            if (input.Operation == "delete")
            {
                graph = await Links(id, ct);
                await GuardDelete(id, lines, ct);
            }
            if (input.Operation == "merge") await GuardMerge(lines, ct);
            states.Add(new { id, header, lines, graph });
        }
        return states;
    }

    internal async Task<object> BatchPreview(
        AccountingVoucherBatch input, CancellationToken ct)
    {
        _ = BatchIds(input);
        BatchPermission(input);
        verifySource();
        // Serializable isolation keeps the rows read by the guards stable until commit; the commit
        // only ends this read-only check.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            List<object> states = await BatchState(input, ct);
            // The returned version must be sent back to BatchExecute with the same scope and
            // operation.
            string version = Version(new
            { scope = context.Scope, operation = input.Operation, states });
            await tx.CommitAsync(ct);
            return new { input.Ids, input.Operation, context.Scope, version,
                count = states.Count };
        }
        finally { transaction = null; }
    }
    internal async Task BatchExecute(
        AccountingVoucherBatch input, CancellationToken ct,
        Func<SqlTransaction, Task>? beforeCommit = null)
    {
        _ = BatchIds(input);
        BatchPermission(input);
        // Execution needs explicit confirmation and the scope the preview was made for, so a
        // preview from another user or company cannot be replayed.
        if (!input.Confirmed || input.Scope != context.Scope)
            throw new ArgumentException("İşlem onayı ve güncel kullanıcı/şirket kapsamı gereklidir.");
        verifySource();
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            // The states are rebuilt and the guards re-run inside this transaction; any difference
            // from the preview's version aborts before anything is written.
            if (input.Version != Version(new
            { scope = context.Scope, operation = input.Operation, states = await BatchState(input, ct) }))
                throw new CardRuleException("Seçilen fişler veya bağlı kayıtlar değişti. Önizlemeyi yenileyin.");
            foreach (int id in input.Ids.Order())
            {
                switch (input.Operation)
                {
                    // Delete continues past the business log write below because DeleteCore writes
                    // its own log entry with the document details.
                    case "delete": await DeleteCore(id, ct); continue;
                    case "merge":
                        // Lines are reloaded inside the transaction rather than taken from the
                        // preview state.
                        await Merge(await Details(id, ct), ct);
                        break;
                    default:
                        // Both ledger operations only set DefterCekildi: true for ledger-ready and
                        // false for ledger-pending.
                        await Write("MuhasebeFisleri", id, new Dictionary<string, object?> {
                            ["DefterCekildi"] = input.Operation == "ledger-ready" }, ct);
                        break;
                }
                await ErpBusinessLog.Write(
                    connection, tx, timeout, context.Company, context.UserId, context.UserName,
                    11, 1, id,
                    "Muhasebe fişi · " + input.Operation, false, ct);
            }
            // The optional callback runs inside the same transaction, so anything it throws
            // prevents the commit.
            if (beforeCommit != null) await beforeCommit(tx);
            verifySource();
            await tx.CommitAsync(ct);
        }
        finally { transaction = null; }
    }

    private static IEnumerable<IGrouping<string, Dictionary<string, object?>>> MergeGroups(
        List<Dictionary<string, object?>> rows)
    {
        // Lines are mergeable only when all twenty of these fields are equal; the amount fields
        // are not part of the key and are summed instead.
        string[] fields = ["HesapId", "KarsiHesap", "KaynakBelgeTuru", "KaynakBelgeReferans",
            "MasrafMerkeziId", "ProjeKoduId", "Turu", "DovizKuru", "DovizTuru", "Aciklama",
            "GirisCikisKodu", "AmbarKodu", "GizliBelge", "BolumKodu", "Tarih", "Durumu",
            "Aciklama2", "Aciklama3", "Aciklama4", "Aciklama5"];
        // Ordering by Id makes the lowest Id the first row in each group. Only groups with more
        // than one line are returned, so unique lines are never touched.
        return rows.OrderBy(r => I(r, "Id")).GroupBy(
            r => Version(fields.Select(f => r.GetValueOrDefault(f)).ToArray())).Where(
                g => g.Count() > 1);
    }

    private async Task GuardMerge(
        List<Dictionary<string, object?>> rows, CancellationToken ct)
    {
        // Only the lines that Merge will delete, all but the first in each group, are checked for
        // references from MuhasebeFisDetayId columns.
        foreach (var group in MergeGroups(rows))
            foreach (var r in group.Skip(1))
                await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout,
                    "MuhasebeFisDetaylari", "Id", I(r, "Id"), ["MuhasebeFisDetayId"],
                    (_, _, _) => false, ct);
    }

    private async Task Merge(List<Dictionary<string, object?>> rows, CancellationToken ct)
    {
        foreach (var group in MergeGroups(rows))
        {
            var first = group.First();
            await Write("MuhasebeFisDetaylari", I(first, "Id"), new Dictionary<string, object?> {
                ["Borc"] = group.Sum(r => N(r, "Borc")), ["Alacak"] = group.Sum(r => N(r, "Alacak")),
                ["Tutar"] = group.Sum(r => N(r, "Tutar")), ["DovizTutari"] = group.Sum(
                    r => N(r, "DovizTutari")) }, ct);
            foreach (var r in group.Skip(1))
                await Execute("DELETE dbo.MuhasebeFisDetaylari WHERE Id=@id", ct,
                    ("@id", I(r, "Id")));
        }
    }

    private async Task DeleteCore(int id, CancellationToken ct)
    {
        Dictionary<string, object?> old = await Header(id, ct);
        int type = I(old, "Turu");
        // The log description is built before the rows are deleted. The description text is left
        // out when the voucher is hidden.
        string details = ErpBusinessLog.Document(
            old.GetValueOrDefault("Tarih"), old.GetValueOrDefault("No"),
            AccountingVoucherRules.Types.GetValueOrDefault(type, type.ToString()),
            N(old, "Tutar"), null, null, null,
            old.GetValueOrDefault("GizliBelge") is true ? null : old.GetValueOrDefault("Aciklama"),
            "Tutar (TL)");
        // Each source record pointing at this voucher has both of its link columns reset to 0
        // before the voucher is deleted.
        foreach (var link in SourceLinks)
            await Execute($"UPDATE dbo.[{link.Item1}] SET [{link.Item2}]=0,[{link.Item3}]=0 " +
                $"WHERE [{link.Item2}]=@id", ct, ("@id", id));
        await Execute(
            "DELETE dbo.MuhasebeFisDetaylari WHERE FisId=@id; DELETE dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Company));
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName,
            11, 1, id, "Muhasebe fişi silme",
            false, ct, true, null, details);
    }

    private async Task<Dictionary<string, List<Dictionary<string, object?>>>> Links(int id, CancellationToken ct)
    {
        var graph = new Dictionary<string, List<Dictionary<string, object?>>>();
        foreach (var link in SourceLinks)
        {
            // UPDLOCK and HOLDLOCK keep the linked rows locked until the transaction ends, so they
            // cannot change between the version check and the delete.
            var rows = await Rows($"SELECT * FROM dbo.[{link.Item1}] WITH(UPDLOCK,HOLDLOCK) " +
                $"WHERE [{link.Item2}]=@id", ct, ("@id", id));
            // A linked row lacking SirketKodu, belonging to another company, or outside the user's
            // department or hidden rights stops the whole operation.
            if (rows.Any(r => !r.ContainsKey("SirketKodu") || S(r, "SirketKodu") != context.Company
                || r.ContainsKey("BolumKodu") && !context.Department(r["BolumKodu"])
                || r.GetValueOrDefault("GizliBelge") is true && !context.CanHidden))
                throw new CardRuleException("Bağlı kaydın şirket/kullanıcı kapsamı doğrulanamadı: " + link.Item1);
            graph[link.Item1 + "." + link.Item2] = rows;
        }
        // Any inflation-adjustment tracking row that refers to the voucher blocks the delete.
        var inflation = await Rows("SELECT * FROM dbo.MuhasebeEnflasyonDuzeltmeTakibi " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE IlgiliFisId=@id", ct, ("@id", id));
        return inflation.Count is 0 ? graph : throw new CardRuleException(
            "Enflasyon düzeltmesi bağlı fişin silinmesi henüz desteklenmiyor.");
    }

    private async Task GuardDelete(int id, List<Dictionary<string, object?>> lines, CancellationToken ct)
    {
        // The callback accepts only the references the delete removes itself: detail rows by FisId
        // and the SourceLinks columns that DeleteCore resets. Any other reference to the voucher
        // blocks it.
        await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout, "MuhasebeFisleri",
            "Id", id, ["MuhasebeFisId", "MuhasebeFisIdIlkAcilis",
                "MuhasebeFisIdKesinlesme", "OdemeMuhasebeFisId", "IlgiliFisId"],
            (schema, table, column) => schema == "dbo" &&
                (table == "MuhasebeFisDetaylari" && column == "FisId" ||
                    SourceLinks.Any(l => l.Item1 == table && l.Item2 == column)), ct);
        // Each line is also checked for references from MuhasebeFisDetayId columns, with none
        // accepted.
        foreach (var line in lines)
            await SqlRecordReferenceGuard.DemandNone(
                connection, transaction, timeout, "MuhasebeFisDetaylari", "Id", I(line, "Id"),
                ["MuhasebeFisDetayId"], (_, _, _) => false, ct);
    }

    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        verifySource();
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var header = await Header(id, ct);
            await GuardExisting(header, ct);
            var lines = await Details(id, ct);
            var graph = await Links(id, ct);
            await GuardDelete(id, lines, ct);
            // The version covers the header, lines and link graph, so the delete can be refused
            // later if any of them changed after this preview.
            string version = Version(new { header, lines, graph });
            await tx.CommitAsync(ct);
            // Blocking reports how many rows each link table and column holds for the voucher,
            // keyed as "table.column".
            return new { id, no = S(header, "No"), version, scope = context.Scope,
                blocking = graph.ToDictionary(p => p.Key, p => p.Value.Count),
                lines = lines.Count };
        }
        finally { transaction = null; }
    }
}
