/*
 * Lists, previews and deletes the income and expense rows of a station shift, and looks up the
 * cash, POS and bank accounts those rows can use. CollectionDeleteGraph locks one row, works out
 * its source mode and asks the matching cash, customer-voucher or bank store for a delete preview.
 * It folds all of this into a version hash, which ties CollectionDeletePreview to a later
 * DeleteCollection. DeleteCollection rebuilds the graph in a new serializable transaction and
 * refuses to go on if the version has changed. It then captures the log details, removes the
 * source receipt and the shift row, and writes the business log before commit.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore
{
    /// <summary>
    /// Shared by every member: each helper store is built on this same connection and timeout and
    /// is handed the caller's transaction.
    /// </summary>
    private SqlConnection connection;
    private StationShiftContext context;
    private int timeout;

    /// <summary>
    /// The caller supplies the transaction, and that transaction decides how long the locks taken
    /// here are held. Callers that compare versions need both calls to run against the same locked
    /// snapshot.
    /// </summary>
    private async Task<CollectionDeleteState> CollectionDeleteGraph(int id, int rowId, bool expense, StationReceiptContexts contexts, SqlTransaction tx, CancellationToken ct)
    {
        // Only the version string is kept. It covers the parent shift and every row of the shift,
        // so a change to any other row also changes the final version.
        var (_, _, state) = await CollectionState(id, tx, ct);
        await using var q = Query("", tx);
        q.Parameters.AddWithValue("@shift", id);
        q.Parameters.AddWithValue("@id", rowId);
        // The expense flag limits the row to Tur 3, or to Tur 1, 2 or 6 otherwise. A row that
        // exists but falls outside this filter or the management scope gives the same
        // access-denied error as a row that does not exist.
        q.CommandText = "SELECT g.* FROM dbo.IstasyonVardiyaGelirleri g WITH(UPDLOCK,HOLDLOCK) WHERE g.Id=@id AND g.VardiyaId=@shift AND " + (expense ? "g.Tur=3" : "g.Tur IN(1,2,6)") + " AND " + ManagementIncomeScope(q, "g");
        var row = (await SqlRowReader.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var type = Convert.ToInt32(row["Tur"]);
        var label = Convert.ToString(row["TurYazi"])!;
        // The mode comes from Tur together with the label. For example, Tur 3 labelled "Kart
        // Ödemesi" becomes "pos" and Tur 6 becomes "eft". A Tur 3 row with any other label gets ""
        // and is rejected on the next line.
        string mode = type is 1 || (type is 3 && label == "Nakit Ödeme") ? "cash"
            : type is 2 || (type is 3 && label == "Kart Ödemesi") ? "pos"
            : type is 6 ? "eft" : "";
        if (mode.Length == 0) throw new CardRuleException("Bu gider türünün kaynak silme komutu bulunmuyor.");
        LinkedReceiptDelete? receipt = null; StationBankReceiptLink? link = null;
        if (mode == "cash")
        {
            if (row["KasaFisId"] == null || row["KasaId"] == null) throw new CardRuleException("Vardiya satırının kasa fişi bağlantısı bulunmuyor. Mali kayıt değiştirilmedi.");
            receipt = await new CashDocumentStore(connection, contexts.Cash, timeout, () => { }).StationDeletePreview(rowId, Convert.ToInt32(row["KasaId"]), Convert.ToInt32(row["KasaFisId"]), tx, ct);
        }
        else if (mode == "pos")
        {
            // An income POS row must have a linked customer voucher. An expense POS row without
            // one is downgraded to "row", so only the shift row is deleted and receipt stays null.
            if (row["KartCariFisId"] == null)
            {
                if (!expense) throw new CardRuleException("Tahsilatın POS fişi bağlantısı bulunmuyor.");
                mode = "row"; // old distributed POS expense can be deleted only as a shift row.
            }
            else
            {
                // Called before the voucher preview, so a voucher that is not related to this row
                // stops the process before any preview is built.
                await StationReceiptRelations.Pos(connection, tx, context.Company, rowId, Convert.ToInt32(row["KartCariFisId"]), timeout, ct);
                receipt = await new CustomerVoucherWriteStore(connection, contexts.Pos, timeout, () => { }).LinkedDeletePreview(Convert.ToInt32(row["KartCariFisId"]), tx, ct);
            }
        }
        else
        {
            link = await new StationBankReceiptLinks(connection, context.Company, timeout).Demand(rowId, tx, ct);
            receipt = await new BankVoucherStore(connection, contexts.Bank, timeout, () => { }, null, null).StationDeletePreview(rowId, tx, ct);
        }
        // The preview receipt and the bank link are hashed together with the shift state. A change
        // to the linked document therefore invalidates a version the client already holds, even if
        // the shift row itself has not changed.
        var version = SaleVersion(new Dictionary<string, object?> { ["state"] = state, ["receipt"] = receipt, ["link"] = link });
        return new CollectionDeleteState(row, mode, receipt, link, version);
    }
    /// <summary>
    /// The "row" mode maps to "", and that value still goes to the demand callback.
    /// </summary>
    private static string CollectionDeleteProgram(string mode) => mode switch { "cash" => "4-2-2", "pos" => "4-2-1", "eft" => "4-2-3", _ => "" };
    /// <summary>
    /// The transaction is committed without writing anything. Its purpose is to hold the locks
    /// while the graph and version are computed. The returned version is the one DeleteCollection
    /// expects back in its input.
    /// </summary>
    internal async Task<object> CollectionDeletePreview(int id, int rowId, bool expense, StationReceiptContexts contexts, Func<string, CancellationToken, Task> demand, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var graph = await CollectionDeleteGraph(id, rowId, expense, contexts, tx, ct);
        // The demand callback runs after the graph is built, because the program it checks depends
        // on the mode that was resolved.
        await demand(CollectionDeleteProgram(graph.Mode), ct);
        await tx.CommitAsync(ct);
        return new { id, rowId, expense, scope = context.Scope, version = graph.Version, fisNo = graph.Row["FisNo"], tur = graph.Row["TurYazi"], tutar = graph.Row["Tutar"] };
    }
    internal async Task<object> DeleteCollection(StationCollectionDelete input, StationReceiptContexts contexts, Func<string, CancellationToken, Task> demand, CancellationToken ct)
    {
        if (!input.Confirmed) throw new ArgumentException("Silme işlemini onaylayın.");
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var graph = await CollectionDeleteGraph(input.Id, input.RowId, input.Expense, contexts, tx, ct);
        // The demand runs before the version check, so a caller without rights is rejected even
        // when its version is stale.
        var program = CollectionDeleteProgram(graph.Mode); await demand(program, ct);
        if (graph.Version != input.Version) throw new CardRuleException("Vardiya satırı veya bağlı mali kayıtlar değişmiş. Silmeyi yeniden başlatın.");
        var receipt = graph.Receipt; var row = graph.Row;
        // A row without a matching customer leaves customer null, and the log then records no
        // customer name.
        var customerRows = await Rows(tx, "SELECT Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", row["CariId"]), ("@company", context.Company));
        var customer = customerRows.SingleOrDefault(); string? cashName = null; var bankIds = new List<int>();
        var hidden = false;
        // Receipt is null only in "row" mode. In that mode the document lookup is skipped, hidden
        // stays false, and no cash name or bank ids are collected.
        if (receipt is not null)
        {
            // Here eft is the only remaining mode, so it reads from BankaFisleri.
            var table = graph.Mode == "cash" ? "KasaFisleri" : graph.Mode == "pos" ? "CariHareketFisleri" : "BankaFisleri";
            var fields = "SELECT GizliBelge FROM dbo.[" + table + "] WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company";
            var documentRows = await Rows(tx, fields, ct, ("@id", receipt.Id), ("@company", context.Company));
            // Single() requires the previewed document to still exist. The row's Aciklama is left
            // out of the log when the document is flagged hidden.
            hidden = documentRows.Single()["GizliBelge"] is true;
            if (graph.Mode == "cash")
            {
                var cash = (await Rows(tx, "SELECT KasaKodu,Adi FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", receipt.AccountId), ("@company", context.Company))).Single();
                cashName = ErpBusinessLog.RecordName(cash["KasaKodu"], cash["Adi"]);
            }
            else
            {
                // POS vouchers are matched to bank movements through HareketModul 2 and
                // HareketBelgeId, while EFT receipts are matched directly through BankaFisId.
                // DISTINCT keeps each bank to a single entry.
                var banks = await Rows(tx, graph.Mode == "pos" ? "SELECT DISTINCT BankaId FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE HareketModul=2 AND HareketBelgeId=@id AND SirketKodu=@company" : "SELECT DISTINCT BankaId FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE BankaFisId=@id AND SirketKodu=@company", ct, ("@id", receipt.Id), ("@company", context.Company));
                bankIds.AddRange(banks.Select(b => Convert.ToInt32(b["BankaId"] ?? 0)));
            }
        }
        // Bank names are passed through the user's cash-code and department access checks before
        // they go into the log details.
        var banksOut = await ErpBusinessLog.BankAccountNames(connection, tx, timeout, context.Company, bankIds,
            v => CashAccountScope.Allows(context.Access.Unrestricted, context.Access.Codes, v),
            v => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(v) ?? ""), ct);
        // The details are built before any deletes run, so the log describes the records as they
        // were before removal.
        var details = ErpBusinessLog.Document(row["Tarih"], row["FisNo"], row["TurYazi"], Convert.ToDecimal(row["Tutar"] ?? 0m), customer is null ? null : ErpBusinessLog.RecordName(customer["Kodu"], customer["Adi"]), cashName, banksOut, hidden ? null : Convert.ToString(row["Aciklama"]), "Tutar (TL; kaynak kur 1)");
        // Each mode deletes its source through its own store, using the id, scope and version from
        // the preview. Nothing external is deleted in "row" mode.
        if (graph.Mode == "cash") await new CashDocumentStore(connection, contexts.Cash, timeout, () => { }).DeleteStationReceipt(input.RowId, new CashRecordCommand(receipt!.Id, receipt.AccountId, receipt.Version, receipt.Scope, "delete", null, ""), tx, ct);
        else if (graph.Mode == "pos") await new CustomerVoucherWriteStore(connection, contexts.Pos, timeout, () => { }).Delete(new CustomerVoucherCommand(receipt!.Id, receipt.Scope, receipt.Version, true), ct, tx);
        else if (graph.Mode == "eft")
        {
            await new BankVoucherStore(connection, contexts.Bank, timeout, () => { }, null, null).DeleteStationReceipt(input.RowId, new BankVoucherCommand(receipt!.Id, receipt.Scope, receipt.Version), tx, ct);
            // The bank receipt link is removed only after the bank receipt itself has been
            // deleted.
            await new StationBankReceiptLinks(connection, context.Company, timeout).Remove(graph.BankLink!, tx, ct);
        }
        await Rows(tx, "DELETE dbo.IstasyonVardiyaGelirleri WHERE Id=@id AND VardiyaId=@shift", ct, ("@id", input.RowId), ("@shift", input.Id));
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 41, 1, input.RowId, "Vardiya tahsilat/ödeme satırı silindi", false, ct, true, details: details);
        // The demand is checked again just before commit, after all the writes are done.
        await demand(program, ct);
        await tx.CommitAsync(ct);
        return new { ok = true, id = input.RowId };
    }
    /// <summary>
    /// The allowed modes are cash, pos and eft, and expenses may use cash only. For example,
    /// expense=true with "pos" throws.
    /// </summary>
    private static void CollectionMode(bool expense, string mode)
    {
        if (mode is not "cash" and not "pos" and not "eft" || (expense && mode is not "cash")) throw new ArgumentException("Tahsilat/ödeme türü geçersiz.");
    }
    private async Task<(StationShiftSnapshot, List<Dictionary<string, object?>>, string)> CollectionState(int id, SqlTransaction tx, CancellationToken ct)
    {
        var parent = await Snapshot(id, tx, ct);
        // Every row of the shift is read and locked, whatever its type, and the rows are ordered
        // by Id so the hash input is stable.
        var rows = await Rows(tx, "SELECT * FROM dbo.IstasyonVardiyaGelirleri WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id ORDER BY Id", ct, ("@id", id));
        return (parent, rows, SaleVersion(new Dictionary<string, object?> { ["parent"] = parent.Version, ["rows"] = rows }));
    }
    internal async Task<object> Collections(int id, bool expense, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var state = await CollectionState(id, tx, ct);
        await using var q = Query("", tx); q.Parameters.AddWithValue("@id", id);
        // For Tur 2 rows, PosKodu shows the POS name. For Tur 6 rows with a FisNo, it shows the
        // account name of the lowest-ID bank voucher that has the same No and lies within the
        // visible-bank and department scope.
        q.CommandText = "SELECT g.Id,g.FisNo,g.Tarih,g.Tutar,g.Aciklama,g.CariId,g.TurYazi,CASE WHEN g.Personeld>0 THEN p.Adi ELSE N'' END Personel,CASE WHEN g.KasaId IS NOT NULL THEN k.Adi ELSE N'' END KasaKodu,CASE WHEN g.Tur=2 AND g.VisaPosId IS NOT NULL THEN x.Adi WHEN g.Tur=6 AND ISNULL(g.FisNo,'')<>'' THEN legacyBank.HesapAdi ELSE N'' END PosKodu FROM dbo.IstasyonVardiyaGelirleri g LEFT JOIN dbo.Personel p ON p.PersonelId=g.Personeld AND p.SirketKodu=@company LEFT JOIN dbo.KasaKartlari k ON k.ID=g.KasaId AND k.SirketKodu=@company LEFT JOIN dbo.VisaPoslar x ON x.PosId=g.VisaPosId AND x.SirketKodu=@company OUTER APPLY(SELECT TOP(1) lb.HesapAdi FROM dbo.BankaFisleri lf JOIN dbo.BankaHesaplari lb ON lb.ID=lf.BankaId AND lb.SirketKodu=@company WHERE lf.SirketKodu=@company AND lf.No=g.FisNo AND g.Tur=6 AND ISNULL(g.FisNo,'')<>'' AND " + VisibleBank(q, "lf.BankaId") + " AND " + SqlAccessScope.Department(q, context.Access, "lf") + " ORDER BY lf.ID) legacyBank WHERE g.VardiyaId=@id AND " + (expense ? "g.Tur=3" : "g.Tur IN(1,2,6)") + " AND " + ManagementIncomeScope(q, "g") + " ORDER BY g.Id";
        var items = (await SqlRowReader.Read(q, ct)).Select(row => row.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)).ToList();
        foreach (var row in items)
        {
            row["id"] = row["Id"];
            // Each listed item is also a row of the same shift that CollectionState read under
            // lock in this transaction, so exactly one state row matches it.
            var state_row = state.Item2.Single(r => object.Equals(r["Id"], row["Id"]));
            // This flag marks the rows that CollectionDeleteGraph will handle in "row" mode:
            // expense card payments that have no customer voucher.
            row["rowOnlyDelete"] = expense && Convert.ToString(state_row["TurYazi"]) == "Kart Ödemesi" && state_row["KartCariFisId"] == null;
            if (expense) row["PosKodu"] = null;
        }
        var people = await Rows(tx, "SELECT PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@company ORDER BY PersonelId", ct, ("@company", context.Company));
        await tx.CommitAsync(ct);
        return new { items, people, scope = context.Scope, version = state.Item3, header = new { id, acilis = state.Item1.Header["AcilisTarihi"], kapanis = state.Item1.Header["KapanisTarihi"], sefId = state.Item1.Header["SefId"] }, expense };
    }
    /// <summary>
    /// When tx is null the query runs outside any transaction.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> CollectionAccounts(bool expense, string mode, string search, string? exact, SqlTransaction? tx, CancellationToken ct)
    {
        CollectionMode(expense, mode);
        // The limit applies to both search and exact. A null exact passes the check.
        if (search.Length > 100 || exact?.Length > 100) throw new ArgumentException("Kod/arama en fazla 100 karakter olabilir.");
        await using var q = Query("", tx);
        q.Parameters.AddWithValue("@search", search);
        q.Parameters.AddWithValue("@exact", (object?)exact ?? DBNull.Value);
        // POS terminals are joined to their bank account to get the currency. Authority scope is
        // applied to both tables in pos mode.
        var table = mode == "cash" ? "dbo.KasaKartlari a" : mode == "pos" ? "dbo.VisaPoslar a JOIN dbo.BankaHesaplari b ON b.ID=a.BankaHesapId AND b.SirketKodu=@company" : "dbo.BankaHesaplari a";
        var idx = mode == "pos" ? "a.PosId" : "a.ID"; var code = mode == "cash" ? "a.KasaKodu" : mode == "pos" ? "a.Kodu" : "a.HesapKodu"; var name = mode == "eft" ? "a.HesapAdi" : "a.Adi"; var cur = mode == "pos" ? "b.DovizTuru" : "a.DovizTuru";
        // A non-null exact value matches the code exactly and ignores search. Otherwise search is
        // looked for in "code name". For example, search "01" matches code "K01", and an empty
        // search returns every account in scope.
        q.CommandText = $"SELECT {idx} id,{code} code,{name} name,{cur} currencyId FROM {table}{(tx is null ? "" : " ")} WHERE a.SirketKodu=@company AND {SqlAccessScope.AuthorityCode(q, context.Access, "a")}{(mode == "pos" ? " AND " + SqlAccessScope.AuthorityCode(q, context.Access, "b") : "")} AND ((@exact IS NOT NULL AND {code}=@exact) OR (@exact IS NULL AND (@search=N'' OR CHARINDEX(@search,ISNULL({code},N'')+N' '+ISNULL({name},N''))>0))) ORDER BY {code},{idx}";
        return await SqlRowReader.Read(q, ct);
    }
}
