/*
 * Turns already-planned source documents (cash slips, cheque and note bordros, invoices, dekont
 * slips, fixed-asset documents and their depreciation rows, and finance documents) into accounting
 * voucher rows, using the connection and transaction the caller passes in. Each entry point
 * follows much the same path: check department access, period locks and earlier postings, take the
 * first numbering option with a non-empty preview and make sure that number is free, insert one
 * MuhasebeFisleri header, insert one MuhasebeFisDetaylari row per plan line, and run optional
 * rounding. It then checks the balance, marks the source row as posted, consumes the number and
 * writes business-log entries. All row writes go through Write, which validates against the live
 * table schema, and SourcePostingWrite adds a decimal conversion step in front of it. No code here
 * commits or rolls back, so the caller's transaction decides whether any of these rows survive a
 * thrown exception.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// The instance is bound to one connection, one transaction and one bank context, so every query
/// and write it issues runs in the same transaction and for the same company and user.
/// </summary>
internal sealed class DocumentPostingWriter(SqlConnection connection, SqlTransaction transaction, BankContext context, int timeout)
{
    /// <summary>
    /// The fields hold the primary-constructor arguments. Because db and tx go to every helper, the
    /// UPDLOCK and HOLDLOCK hints in the checks below keep their locks until the caller's
    /// transaction ends, and not just until each SELECT finishes.
    /// </summary>
    private SqlConnection db = connection;
    private SqlTransaction tx = transaction;
    private BankContext bank = context;
    /// <summary>
    /// Used as SqlCommand.CommandTimeout (in seconds) for every statement, including those run
    /// through SqlRowReader, ErpDocumentPeriodRules and ErpBusinessLog.
    /// </summary>
    private int commandTimeout = timeout;

    /// <summary>
    /// Posts one cash slip as one voucher and returns the new voucher Id. The order matters: all
    /// checks run before any insert, rounding runs before the balance check, and the number is
    /// consumed only after every row is written.
    /// </summary>
    internal async Task<int> Cash(int documentId, DocumentAccountingState state, BrivoVel.Application.AccountingCodes.InvoicePostingPlan plan, string department, CancellationToken ct)
    {
        // A direct cast, so a header of any other type throws InvalidCastException before any
        // query runs.
        var h = (BrivoVel.Application.AccountingCodes.KasaFisi)state.Header;
        // The pattern checks for null and binds the non-null date in one step. A slip without a
        // date is rejected before any lock is taken.
        if (h.Tarih is not DateTime date) throw new ArgumentException("Kasa fişi tarihi eksik.");
        // A user without unrestricted access must have this department code in their department
        // list.
        if (!bank.Access.Unrestricted && !bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        // The department must resolve to exactly one row for the company. Both a missing code and
        // a duplicated code end in the same access-denied error.
        var dept = await Rows("SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@dept", ct, ("@company", bank.Company), ("@dept", department));
        if (dept.Count != 1) throw new ErpAccessDeniedException();
        // Looks for lock rows for modules -1, 4 or 11 whose range includes the slip date, with
        // both ends inclusive. HOLDLOCK keeps that key range locked, so no matching lock row can
        // be inserted by another transaction before this one finishes.
        var locked = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,4,11) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", bank.Company), ("@date", date));
        if (locked.Count > 0) throw new BrivoVel.Application.CardRuleException("Kasa fişi veya muhasebe dönemi kilitli.", 409);
        // Any detail row that already references this slip as source type 4 means it was posted
        // before. UPDLOCK with HOLDLOCK makes a second concurrent posting of the same slip wait
        // here, and then see the first one's rows.
        var existing = await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakBelgeTuru=4 AND KaynakBelgeReferans=@id", ct, ("@company", bank.Company), ("@id", documentId));
        if (existing.Count > 0) throw new BrivoVel.Application.CardRuleException("Kasa fişiya ait muhasebe hareketi zaten var.", 409);
        // The numbering scope is company, user and department, with the literal pair 11 and 1. The
        // same pair is reused by every entry point in this class.
        var scope = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
        var options = await ErpNumbering.Read(db, tx, scope, ct);
        // Takes the first option whose Preview is not empty. An empty option list, or options that
        // all have empty previews, ends in a 409 error.
        var number = options.FirstOrDefault(n => n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        // The proposed number is checked against existing headers of Turu 1. The range lock stops
        // another transaction from inserting the same No until this one ends.
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        // now is local server time and is shared by the header and all of its lines, so they carry
        // identical timestamps.
        var now = DateTime.Now; var actor = WebAppAudit.UserLabel(bank.UserName);
        var kind = BrivoVel.Application.CashRules.TypeName(h.Turu ?? 0);
        // The slip's own GizliBelge wins. If it is null, the value stays null only when the
        // company flag is exactly true, and otherwise becomes false. For example, a null slip
        // value and a null company flag give false.
        var hidden = h.GizliBelge ?? (state.Company.GizliBelgeYapisiFiiliGercekSeklindeOlsun == true ? (bool?)null : false);
        // The header goes through SourcePostingWrite so its decimals pass the conversion step
        // first. Tutar is the sum of the plan's debits: lines of 100 debit, 40 credit and 60
        // credit give 100. The Asil fields copy the slip's own audit data, and a blank creator
        // name falls back to actor.
        var id = await SourcePostingWrite("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = (short)1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = date, ["Aciklama"] = plan.Description, ["Aciklama2"] = h.Aciklama, ["Aciklama3"] = kind, ["Aciklama4"] = h.No, ["Aciklama5"] = h.BelgeNo, ["FormBaBs"] = false, ["EdefterBelgeNo"] = h.No, ["EdefterBelgeTarihi"] = date, ["EDefterBelgeTuru"] = 6, ["EDefterBelgeTuruYazi"] = "Makbuz", ["EdefterBelgeYok"] = false, ["EdefterOdemeKaydiDegil"] = false, ["EdefterOdemeTuru"] = 1, ["EdefterOdemeTuruYazi"] = "Nakit", ["GizliBelge"] = hidden, ["Kaydeden"] = actor, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now, ["AsilBelgeKaydedenKullanici"] = string.IsNullOrWhiteSpace(h.EkleyenKullaniciAdiSoyadi) ? actor : h.EkleyenKullaniciAdiSoyadi, ["AsilBelgeKayitTarihi"] = h.EklemeZamani ?? now, ["AsilBelgeDuzeltenKullanici"] = string.IsNullOrWhiteSpace(h.DuzeltenKullaniciAdiSoyadi) ? h.EkleyenKullaniciAdiSoyadi : h.DuzeltenKullaniciAdiSoyadi, ["AsilBelgeDuzeltmeTarihi"] = h.DuzeltmeZamani ?? h.EklemeZamani, ["BelgeNo"] = "", ["DefterCekildi"] = false, ["Durumu"] = (short)0, ["KaynakTuru"] = 4, ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
        // Writes one detail row per plan line. Tutar is Borc+Alacak, and GirisCikisKodu is -1 only
        // when Borc is positive. A credit line, or a line with both sides at zero, gets 1.
        foreach (var l in plan.Lines)
            await Write("MuhasebeFisDetaylari", "Id", 0, new() { ["FisId"] = id, ["HesapId"] = l.HesapId, ["KarsiHesap"] = l.KarsiHesapId, ["Borc"] = l.Borc, ["Alacak"] = l.Alacak, ["Tutar"] = l.Borc + l.Alacak, ["GirisCikisKodu"] = (short)(l.Borc > 0 ? -1 : 1), ["Aciklama"] = plan.Description, ["Durumu"] = (short)0, ["BolumKodu"] = department, ["GizliBelge"] = hidden, ["KayitTarihi"] = now, ["KaynakBelgeReferans"] = documentId, ["KaynakBelgeTuru"] = 4, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = l.MasrafMerkeziId, ["ProjeKoduId"] = l.ProjeKoduId, ["SirketKodu"] = bank.Company, ["Tarih"] = date, ["Turu"] = (short)1, ["DovizTuru"] = l.DovizTuru, ["DovizKuru"] = l.DovizKuru, ["DovizTutari"] = l.DovizTutari }, ct);
        // Rounding may rewrite line amounts, add a difference row and raise the header Tutar. It
        // has to run before the balance query, or that query would see the unrounded amounts.
        await RoundSourcePosting(id, state, department, date, hidden, actor, ct);
        // An aggregate query without GROUP BY returns exactly one row, so Single does not fail on
        // the row count.
        var sum = (await Rows("SELECT SUM(Borc) debit,SUM(Alacak) credit FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", bank.Company))).Single();
        // The totals are compared exactly, after SQL has stored each amount at its column
        // precision. Any remaining difference, even a small one, rejects the posting.
        if (Convert.ToDecimal(sum["debit"]) != Convert.ToDecimal(sum["credit"])) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi SQL hassasiyetinde fark verdi. İşlem geri alındı.", 409);
        // Marks the slip as posted and links it to the new voucher.
        await Write("KasaFisleri", "ID", documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        // When the slip's Turu is 91, the row named by KasaFisId is linked to the same voucher as
        // well. A null KasaFisId is passed as 0.
        if (((int?)h.Turu ?? 0) == 91) await Write("KasaFisleri", "ID", h.KasaFisId ?? 0, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        // The number is consumed only after every row is written, so any earlier exception leaves
        // the numbering untouched by this call within the transaction.
        await ErpNumbering.Consume(db, tx, scope, number.Mode, number.Id, number.Preview, ct);
        // Two log entries follow: one against the voucher with module 11, and one against the slip
        // with module 4. They differ in their final flag.
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Kasa fişinden muhasebe fişi · " + h.No, true, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 4, 1, documentId, "Kasa fişi muhasebeleştirildi · " + h.No, false, ct);
        return id;
    }

    /// <summary>
    /// Posts one cheque or note bordro as one voucher. It follows the same sequence as Cash, but
    /// with lock modules -1, 6 and 11, source type 6, e-ledger fields that depend on whether the
    /// bordro holds notes, and no second document marked.
    /// </summary>
    internal async Task<int> Cheque(int documentId, DocumentAccountingState state, BrivoVel.Application.AccountingCodes.InvoicePostingPlan plan, string department, CancellationToken ct)
    {
        // The header must be a CekSenetBordrolari, or the cast throws before any query runs.
        var h = (BrivoVel.Application.AccountingCodes.CekSenetBordrolari)state.Header;
        if (h.Tarih is not DateTime date) throw new ArgumentException("Bordro tarihi eksik.");
        // This is a lifted comparison, so a null Turu gives false and is treated as a cheque. For
        // example, Turu 12 gives true, which selects e-ledger type 4 and payment type 6 with the
        // text "Senet". Turu 3 gives type 0 and payment type 5 with "Çek".
        var noteKind = (int?)h.Turu >= 11;
        if (!bank.Access.Unrestricted && !bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        var dept = await Rows("SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@dept", ct, ("@company", bank.Company), ("@dept", department));
        if (dept.Count != 1) throw new ErpAccessDeniedException();
        // Same range-locked period check as Cash, but for modules -1, 6 and 11.
        var locked = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,6,11) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", bank.Company), ("@date", date));
        if (locked.Count > 0) throw new BrivoVel.Application.CardRuleException("Bordro veya muhasebe dönemi kilitli.", 409);
        // Duplicate-posting guard for source type 6, held with update and range locks until the
        // transaction ends.
        var existing = await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakBelgeTuru=6 AND KaynakBelgeReferans=@id", ct, ("@company", bank.Company), ("@id", documentId));
        if (existing.Count > 0) throw new BrivoVel.Application.CardRuleException("Bordroya ait muhasebe hareketi zaten var.", 409);
        var scope = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
        var options = await ErpNumbering.Read(db, tx, scope, ct);
        var number = options.FirstOrDefault(n => n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        var now = DateTime.Now; var actor = WebAppAudit.UserLabel(bank.UserName);
        // The receipt type text comes from ChequeWorkspaceRules, with a null Turu passed as 0.
        var kind = BrivoVel.Application.ChequeWorkspaceRules.ReceiptType(h.Turu ?? 0);
        var hidden = h.GizliBelge ?? (state.Company.GizliBelgeYapisiFiiliGercekSeklindeOlsun == true ? (bool?)null : false);
        // The same header layout as Cash, except that the e-ledger document type, payment type and
        // their texts follow noteKind, and KaynakTuru is 6.
        var id = await SourcePostingWrite("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = (short)1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = date, ["Aciklama"] = plan.Description, ["Aciklama2"] = h.Aciklama, ["Aciklama3"] = kind, ["Aciklama4"] = h.No, ["Aciklama5"] = h.BelgeNo, ["FormBaBs"] = false, ["EdefterBelgeNo"] = h.No, ["EdefterBelgeTarihi"] = date, ["EDefterBelgeTuru"] = noteKind ? 4 : 0, ["EDefterBelgeTuruYazi"] = noteKind ? "Senet" : "Çek", ["EdefterBelgeYok"] = false, ["EdefterOdemeKaydiDegil"] = false, ["EdefterOdemeTuru"] = noteKind ? 6 : 5, ["EdefterOdemeTuruYazi"] = noteKind ? "Senet" : "Çek", ["GizliBelge"] = hidden, ["Kaydeden"] = actor, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now, ["AsilBelgeKaydedenKullanici"] = string.IsNullOrWhiteSpace(h.EkleyenKullaniciAdiSoyadi) ? actor : h.EkleyenKullaniciAdiSoyadi, ["AsilBelgeKayitTarihi"] = h.EklemeZamani ?? now, ["AsilBelgeDuzeltenKullanici"] = string.IsNullOrWhiteSpace(h.DuzeltenKullaniciAdiSoyadi) ? h.EkleyenKullaniciAdiSoyadi : h.DuzeltenKullaniciAdiSoyadi, ["AsilBelgeDuzeltmeTarihi"] = h.DuzeltmeZamani ?? h.EklemeZamani, ["BelgeNo"] = "", ["DefterCekildi"] = false, ["Durumu"] = (short)0, ["KaynakTuru"] = 6, ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
        foreach (var l in plan.Lines)
            await Write("MuhasebeFisDetaylari", "Id", 0, new() { ["FisId"] = id, ["HesapId"] = l.HesapId, ["KarsiHesap"] = l.KarsiHesapId, ["Borc"] = l.Borc, ["Alacak"] = l.Alacak, ["Tutar"] = l.Borc + l.Alacak, ["GirisCikisKodu"] = (short)(l.Borc > 0 ? -1 : 1), ["Aciklama"] = plan.Description, ["Durumu"] = (short)0, ["BolumKodu"] = department, ["GizliBelge"] = hidden, ["KayitTarihi"] = now, ["KaynakBelgeReferans"] = documentId, ["KaynakBelgeTuru"] = 6, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = l.MasrafMerkeziId, ["ProjeKoduId"] = l.ProjeKoduId, ["SirketKodu"] = bank.Company, ["Tarih"] = date, ["Turu"] = (short)1, ["DovizTuru"] = l.DovizTuru, ["DovizKuru"] = l.DovizKuru, ["DovizTutari"] = l.DovizTutari }, ct);
        // Rounding runs before the exact-balance check, for the same reason as in Cash.
        await RoundSourcePosting(id, state, department, date, hidden, actor, ct);
        var sum = (await Rows("SELECT SUM(Borc) debit,SUM(Alacak) credit FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", bank.Company))).Single();
        if (Convert.ToDecimal(sum["debit"]) != Convert.ToDecimal(sum["credit"])) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi SQL hassasiyetinde fark verdi. İşlem geri alındı.", 409);
        // Marks the bordro as posted and links it to the new voucher.
        await Write("CekSenetBordrolari", "ID", documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        await ErpNumbering.Consume(db, tx, scope, number.Mode, number.Id, number.Preview, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Çek/senet bordrosundan muhasebe fişi · " + h.No, true, ct);
        // The bordro's own log entry uses the pair 6 and 2, where the Cash slip used 4 and 1.
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 6, 2, documentId, "Çek/senet bordrosu muhasebeleştirildi · " + h.No, false, ct);
        return id;
    }

    /// <summary>
    /// Runs a parameterised query on the shared connection and transaction and returns every row as
    /// a dictionary keyed by column name. Each parameter is a name and value pair.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(db, tx, sql, commandTimeout, ct, args);

    /// <summary>
    /// The single path for every row write. It reads the table's schema on each call, optionally
    /// rounds DovizTutari, validates, and then delegates to SqlRecordWriter. An id of 0 is
    /// validated as an insert, and any other id as an update of that key.
    /// </summary>
    private async Task<int> Write(string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var meta = await SqlRecordSchema.Read(db, tx, table, commandTimeout, ct);
        // For detail rows only, a decimal DovizTutari is rounded to the scale of a decimal or
        // numeric column, capped at 28, the largest scale System.Decimal supports. With scale 2,
        // 1.005 becomes 1.01 and -1.005 becomes -1.01. The caller's dictionary is changed in
        // place.
        if (table == "MuhasebeFisDetaylari" && values.GetValueOrDefault("DovizTutari") is decimal amount
            && meta.SingleOrDefault(c => Convert.ToString(c["name"]) == "DovizTutari") is { } amountColumn
            && Convert.ToString(amountColumn["type"]) is "decimal" or "numeric")
            values["DovizTutari"] = decimal.Round(amount, Math.Min(Convert.ToInt32(amountColumn["scale"]), 28), MidpointRounding.AwayFromZero);
        // Validation runs against the freshly read schema before anything is sent to the writer,
        // so a value that fails it stops the write.
        SqlRecordSchema.Validate(meta, values, id == 0);
        // The returned int is used by callers as the new row's Id after an insert.
        return await SqlRecordWriter.Write(db, tx, table, key, id, values, commandTimeout, ct);
    }

    /// <summary>
    /// Posts an invoice as one voucher. Unlike Cash, it checks no department access, takes the
    /// department from the invoice header, does not round, may mark a linked card payment, and
    /// writes only the voucher log entry.
    /// </summary>
    internal async Task<int> Invoice(int documentId, DocumentAccountingState state, BrivoVel.Application.AccountingCodes.InvoicePostingPlan plan, CancellationToken ct)
    {
        var h = (BrivoVel.Application.AccountingCodes.Belgeler)state.Header;
        if (h.Tarih is not DateTime date) throw new ArgumentException("Belge tarihi eksik.");
        // The lock check covers only modules -1 and 11, with inclusive date bounds and a held
        // range lock.
        var locked = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,11) AND Baslangic<=@date AND Bitis>=@date", ct,
            ("@company", bank.Company), ("@date", date));
        if (locked.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe dönemi kilitli. Belge ve muhasebe kaydı yapılmadı.", 409);
        // Source type 3 marks invoices. The locks serialize concurrent postings of the same
        // document.
        var existing = await Rows("SELECT TOP(1) d.Id FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) WHERE d.SirketKodu=@company AND d.KaynakBelgeTuru=3 AND d.KaynakBelgeReferans=@id", ct, ("@company", bank.Company), ("@id", documentId));
        if (existing.Count > 0) throw new BrivoVel.Application.CardRuleException("Belgeye ait muhasebe hareketi zaten var. Bağlantısını kontrol edin.", 409);
        // The numbering scope uses the invoice's own BolumKodu, not a department argument.
        var numbering = new ErpNumberScope(bank.Company, bank.UserId, h.BolumKodu, 11, 1);
        var options = await ErpNumbering.Read(db, tx, numbering, ct);
        var number = options.FirstOrDefault(n => n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        // Here the number is consumed straight after it is selected, before the duplicate check
        // and before any row is written.
        await ErpNumbering.Consume(db, tx, numbering, number.Mode, number.Id, number.Preview, ct);
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        // The actor is built by appending a fixed suffix to the user name, and not through
        // WebAppAudit.
        var now = DateTime.Now; var actor = bank.UserName + " · Web App";
        var kind = BrivoVel.Application.AccountingCodes.DocumentAccountingProjection.InvoicePostingTitle(h.Turu ?? 0);
        // The header goes through Write directly, so the SqlErpDecimalConversion step is skipped.
        // The Asil fields use ??, so an empty but non-null creator name is kept rather than
        // replaced. GizliBelge falls back to false, never to null.
        var id = await Write("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = (short)1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = h.BolumKodu, ["Tarih"] = date, ["Aciklama"] = plan.Description,
            ["Aciklama2"] = h.Aciklama, ["Aciklama3"] = kind, ["Aciklama4"] = h.No, ["Aciklama5"] = h.BelgeNo, ["FormBaBs"] = true, ["EdefterBelgeNo"] = h.No, ["EdefterBelgeTarihi"] = date,
            ["EDefterBelgeTuru"] = 1, ["EDefterBelgeTuruYazi"] = "Fatura", ["EdefterBelgeYok"] = false, ["EdefterOdemeKaydiDegil"] = true, ["EdefterOdemeTuru"] = 0, ["EdefterOdemeTuruYazi"] = "",
            ["GizliBelge"] = h.GizliBelge ?? false, ["Kaydeden"] = actor, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor,
            ["EklemeZamani"] = now, ["AsilBelgeKaydedenKullanici"] = h.EkleyenKullaniciAdiSoyadi ?? actor, ["AsilBelgeKayitTarihi"] = h.EklemeZamani ?? now, ["AsilBelgeDuzeltenKullanici"] = h.DuzeltenKullaniciAdiSoyadi ?? h.EkleyenKullaniciAdiSoyadi ?? actor,
            ["AsilBelgeDuzeltmeTarihi"] = h.DuzeltmeZamani ?? h.EklemeZamani, ["BelgeNo"] = h.No, ["DefterCekildi"] = false, ["Durumu"] = (short)0, ["KaynakTuru"] = 3,
            ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
        // Same detail layout as Cash, with source type 3 and an extra AmbarKodu taken from
        // plan.Warehouse.
        foreach (var line in plan.Lines)
            await Write("MuhasebeFisDetaylari", "Id", 0, new()
            {
                ["FisId"] = id, ["HesapId"] = line.HesapId, ["KarsiHesap"] = line.KarsiHesapId, ["Borc"] = line.Borc, ["Alacak"] = line.Alacak,
                ["Tutar"] = line.Borc + line.Alacak, ["GirisCikisKodu"] = (short)(line.Borc > 0 ? -1 : 1), ["Aciklama"] = plan.Description,
                ["Durumu"] = (short)0, ["BolumKodu"] = h.BolumKodu, ["GizliBelge"] = h.GizliBelge ?? false, ["KayitTarihi"] = now, ["KaynakBelgeReferans"] = documentId,
                ["KaynakBelgeTuru"] = 3, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = line.MasrafMerkeziId, ["ProjeKoduId"] = line.ProjeKoduId, ["SirketKodu"] = bank.Company,
                ["Tarih"] = date, ["Turu"] = (short)1, ["DovizTuru"] = line.DovizTuru, ["DovizKuru"] = line.DovizKuru, ["DovizTutari"] = line.DovizTutari,
                ["AmbarKodu"] = plan.Warehouse
            }, ct);
        // No rounding pass runs first, so the plan's lines must already balance exactly once SQL
        // has stored them.
        var sums = await Rows("SELECT SUM(Borc) debit,SUM(Alacak) credit FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", bank.Company));
        var sum = sums.Single();
        if (Convert.ToDecimal(sum["debit"]) != Convert.ToDecimal(sum["credit"])) throw new BrivoVel.Application.CardRuleException("SQL hassasiyeti dengeli muhasebe fişi üretmedi. İşlem geri alındı.", 409);
        // Marks the invoice as posted, keyed by BelgeId.
        await Write("Belgeler", "BelgeId", documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        // The card branch runs only when a positive card spending id is present, PesinKart is
        // true, and the company flag is not exactly true. A null flag therefore allows it.
        if ((h.PesinKartHarcamaId ?? 0) > 0 && h.PesinKart == true && state.Company.KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin != true)
        {
            // Locks the spending row for the rest of the transaction. A missing row for this
            // company is reported as access denied.
            var card = (await Rows("SELECT HarcamaId,Muhasebelesti,MuhasebeFisId FROM dbo.KrediKartHarcama WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id AND SirketKodu=@company", ct, ("@id", h.PesinKartHarcamaId), ("@company", bank.Company)))
                .SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // The spending counts as already posted if its flag is true or it already carries a
            // positive voucher Id. A null voucher Id is treated as 0.
            if ((card["Muhasebelesti"] is bool done && done) || Convert.ToInt32(card.GetValueOrDefault("MuhasebeFisId") ?? 0) > 0)
                throw new BrivoVel.Application.CardRuleException("Bağlı kredi kartı harcaması zaten muhasebeleşmiş. Kayıt geri alındı.", 409);
            // Links the card spending to the same voucher as the invoice.
            await Write("KrediKartHarcama", "HarcamaId", h.PesinKartHarcamaId ?? 0, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        }
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Belgeden muhasebe fişi · " + h.No, true, ct);
        return id;
    }

    /// <summary>
    /// Posts a dekont from a raw header dictionary and ready-made lines. It begins straight at
    /// numbering, so date and department come as given by the caller. Lines are written and rounded
    /// through SourcePostingLines.
    /// </summary>
    internal async Task<int> Dekont(int documentId, Dictionary<string, object?> header, IReadOnlyList<BrivoVel.Application.AccountingCodes.DocumentAccountingProjection.MuhasebeFisDetayi> lines, DocumentAccountingState state, string department, bool triState, CancellationToken ct)
    {
        // The Tarih key must exist, or the indexer throws. A null value converts to
        // DateTime.MinValue.
        var date = Convert.ToDateTime(header["Tarih"]);
        var scope = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
        var options = await ErpNumbering.Read(db, tx, scope, ct);
        var number = options.FirstOrDefault(n => n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        var actor = WebAppAudit.UserLabel(bank.UserName); var now = DateTime.Now;
        // A non-bool value turns into null through the as cast. Null is kept only when triState is
        // true, and becomes false otherwise.
        var hidden = header.GetValueOrDefault("GizliBelge") as bool?;
        if (!hidden.HasValue && !triState) hidden = false;
        // For example, No "D-7" and Aciklama "Rent" give "D-7,Rent, Dekont Fişi ", which is then
        // clipped to 500 characters.
        var description = Clip(Field(header, "No") + "," + Field(header, "Aciklama") + ", Dekont Fişi ");
        // The header is written with Write, and uses Cari Vadeli payment type 2 and source type 2.
        var id = await Write("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = 1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = date,
            ["Aciklama"] = description,
            ["Aciklama2"] = Clip(Field(header, "Aciklama")), ["Aciklama3"] = "", ["Aciklama4"] = Field(header, "No"), ["Aciklama5"] = Field(header, "BelgeNo"),
            ["FormBaBs"] = false, ["EdefterBelgeNo"] = Field(header, "No"), ["EdefterBelgeTarihi"] = date, ["EDefterBelgeTuru"] = 6, ["EDefterBelgeTuruYazi"] = "Makbuz",
            ["EdefterBelgeYok"] = false, ["EdefterOdemeKaydiDegil"] = false, ["EdefterOdemeTuru"] = 2, ["EdefterOdemeTuruYazi"] = "Cari Vadeli", ["GizliBelge"] = hidden,
            ["Kaydeden"] = actor, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now,
            ["BelgeNo"] = "", ["DefterCekildi"] = false, ["Durumu"] = 0, ["KaynakTuru"] = 2, ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = lines.Sum(l => l.Borc) }, ct);
        // Lines carry source type 2 and reference the dekont Id, and are then rounded when the
        // company asks for it.
        await SourcePostingLines(id, 2, documentId, date, lines, state, description, department, hidden, actor, now, ct);
        // Marks the dekont row as posted and links it to the new voucher.
        await Write("DekontFisleri", "Id", documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        await ErpNumbering.Consume(db, tx, scope, number.Mode, number.Id, number.Preview, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Dekonttan muhasebe fişi · " + Field(header, "No"), true, ct);
        return id;
    }

    /// <summary>
    /// Builds one voucher for a group of depreciation rows of one asset, and links every row in the
    /// group to it. Only numbering options in "standard" mode qualify.
    /// </summary>
    internal async Task<int> FixedAssetDepreciation(int[] rows, Dictionary<string, object?> asset, BrivoVel.Application.AccountingCodes.FixedAssetPostingPlan plan, DocumentAccountingState state, string department, CancellationToken ct)
    {
        // An empty group is rejected, as is a plan whose Asset differs from the asset's Id. A
        // missing "Id" key throws from the indexer.
        if (rows.Length == 0 || plan.Asset != Convert.ToInt32(asset["Id"])) throw new ArgumentException("Amortisman grubu veya demirbaş eşleşmesi geçersiz.");
        if (!bank.Access.Unrestricted && !bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        var numbering = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
        var options = await ErpNumbering.Read(db, tx, numbering, ct);
        var number = options.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        var actor = bank.UserName + " · Web App"; var now = DateTime.Now;
        // The text joins plan.Year, a fixed label and plan.Description with commas, clipped to 500
        // characters.
        var description = Clip(plan.Year + ",Amortisman Kaydı," + plan.Description);
        // GizliBelge is always false here. EdefterBelgeYok is true and the e-ledger number is
        // empty. The Asil fields come from the asset dictionary, falling back to actor or now.
        var id = await Write("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = 1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = plan.Date,
            ["Aciklama"] = description, ["Aciklama2"] = Clip(plan.Description), ["Aciklama3"] = "Amortisman Kaydı", ["Aciklama4"] = plan.Year.ToString(), ["Aciklama5"] = Convert.ToString(asset.GetValueOrDefault("Adi")) ?? "",
            ["FormBaBs"] = true, ["EdefterBelgeNo"] = "", ["EdefterBelgeTarihi"] = plan.Date, ["EDefterBelgeTuru"] = 0, ["EDefterBelgeTuruYazi"] = "Amortisman", ["EdefterBelgeYok"] = true,
            ["EdefterOdemeKaydiDegil"] = true, ["EdefterOdemeTuru"] = 0, ["EdefterOdemeTuruYazi"] = "", ["GizliBelge"] = false, ["Kaydeden"] = actor, ["KayitTarihi"] = now,
            ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now, ["AsilBelgeKaydedenKullanici"] = asset.GetValueOrDefault("EkleyenKullaniciAdiSoyadi") ?? actor,
            ["AsilBelgeKayitTarihi"] = asset.GetValueOrDefault("EklemeZamani") ?? now, ["AsilBelgeDuzeltenKullanici"] = asset.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi") ?? asset.GetValueOrDefault("EkleyenKullaniciAdiSoyadi") ?? actor,
            ["AsilBelgeDuzeltmeTarihi"] = asset.GetValueOrDefault("DuzeltmeZamani") ?? asset.GetValueOrDefault("EklemeZamani"), ["BelgeNo"] = "", ["DefterCekildi"] = false, ["Durumu"] = 0, ["KaynakTuru"] = 12,
            ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
        // Lines reference document 0, because the voucher belongs to a group of rows rather than
        // to one document.
        await SourcePostingLines(id, 12, 0, plan.Date, plan.Lines, state, description, department, false, actor, now, ct);
        // Each listed depreciation row is updated separately with the same voucher Id.
        foreach (var row in rows) await Write("DemirbasAmortisman", "Id", row, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        await ErpNumbering.Consume(db, tx, numbering, number.Mode, number.Id, number.Preview, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Demirbaş amortismanından muhasebe fişi · " + plan.Year, true, ct);
        return id;
    }

    /// <summary>
    /// Posts a finance document as one voucher per plan and returns their Ids in plan order. Every
    /// voucher goes through its own period checks, numbering, rounding and tolerance check. The
    /// document row is marked once at the end, with the last voucher.
    /// </summary>
    internal async Task<int[]> Finance(DocumentAccountingDefinition mode, int documentId, DocumentAccountingState state, IReadOnlyList<BrivoVel.Application.AccountingCodes.FinancePostingPlan> plans, string department, CancellationToken ct)
    {
        // The header is kept as object and read by field name through DocumentAccountingCodeStore,
        // so this method works for any header type that store can read.
        object? h = state.Header!;
        // An empty plan list is rejected, as is any plan whose Kind differs from the mode. This
        // also keeps result[^1] below from running on an empty list.
        if (plans.Count == 0 || plans.Any(p => p.Kind != mode.Kind)) throw new ArgumentException("Muhasebe fişi planı belge türüyle uyuşmuyor.");
        object? HeaderValue(string field) => DocumentAccountingCodeStore.Value(h, field);
        string HeaderText(string field) => Convert.ToString(HeaderValue(field)) ?? "";
        if (!bank.Access.Unrestricted && !bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        // Unlike the other methods, the department lookup also takes HOLDLOCK.
        var dept = await Rows("SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@company", bank.Company), ("@department", department));
        if (dept.Count != 1) throw new ErpAccessDeniedException();
        // The duplicate guard uses the mode's own module number as the source type.
        var existing = await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakBelgeTuru=@module AND KaynakBelgeReferans=@id", ct, ("@company", bank.Company), ("@module", mode.Module), ("@id", documentId));
        if (existing.Count > 0) throw new BrivoVel.Application.CardRuleException("Belgenin muhasebe hareketi zaten var. Bağlantısını kontrol edin.", 409);
        var result = new List<int>();
        foreach (var plan in plans)
        {
            // Both the document's module and module 11 must allow this plan's date. Each plan is
            // checked separately, because plans may carry different dates.
            await ErpDocumentPeriodRules.DemandDate(db, tx, bank.Company, mode.Module, plan.Date, commandTimeout, ct);
            await ErpDocumentPeriodRules.DemandDate(db, tx, bank.Company, 11, plan.Date, commandTimeout, ct);
            var scope = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
            // The numbering is read again inside the loop after the previous plan's Consume, so
            // each plan selects its number from the state left by the one before it.
            var options = await ErpNumbering.Read(db, tx, scope, ct);
            var number = options.FirstOrDefault(n => n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
            var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
            if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
            // The header's Turu is read as a number and cast to short before the title lookup.
            var kind = BrivoVel.Application.AccountingCodes.DocumentAccountingProjection.FinancePostingTitle(mode.Kind, (short)DocumentAccountingCodeStore.Number(h,"Turu"));
            // For example, No "F-1", title "K", Aciklama "A" and plan text "P" give "F-1,K,A,P",
            // clipped to 500 characters.
            var description = Clip(HeaderText("No") + "," + kind + "," + HeaderText("Aciklama") + "," + plan.Description);
            var actor = WebAppAudit.UserLabel(bank.UserName); var now = DateTime.Now;
            // The plan's Hidden value wins. Otherwise the value follows the same company-flag rule
            // as in Cash.
            var hidden = plan.Hidden ?? (state.Company.GizliBelgeYapisiFiiliGercekSeklindeOlsun == true ? (bool?)null : false);
            // Cheque-kind documents leave Aciklama5 empty. Bank kind gives payment type 4 "Banka",
            // and every other kind gives 2 "Cari Vadeli". The e-ledger date is the header's Tarih,
            // while the voucher date is plan.Date.
            var id = await SourcePostingWrite("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = (short)1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = plan.Date,
                ["Aciklama"] = description,
                ["Aciklama2"] = Clip(HeaderText("Aciklama")), ["Aciklama3"] = kind, ["Aciklama4"] = HeaderText("No"), ["Aciklama5"] = mode.Kind == BrivoVel.Application.AccountingCodes.DocumentAccountingKind.Cheque ? "" : HeaderText("BelgeNo"),
                ["FormBaBs"] = false, ["EdefterBelgeNo"] = HeaderText("No"), ["EdefterBelgeTarihi"] = HeaderValue("Tarih"), ["EDefterBelgeTuru"] = 6, ["EDefterBelgeTuruYazi"] = "Makbuz", ["EdefterBelgeYok"] = false,
                ["EdefterOdemeKaydiDegil"] = false, ["EdefterOdemeTuru"] = mode.Kind == BrivoVel.Application.AccountingCodes.DocumentAccountingKind.Bank ? 4 : 2, ["EdefterOdemeTuruYazi"] = mode.Kind == BrivoVel.Application.AccountingCodes.DocumentAccountingKind.Bank ? "Banka" : "Cari Vadeli", ["GizliBelge"] = hidden,
                ["Kaydeden"] = actor, ["KayitTarihi"] = now, ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now,
                ["AsilBelgeKaydedenKullanici"] = string.IsNullOrWhiteSpace(HeaderText("EkleyenKullaniciAdiSoyadi")) ? actor : HeaderText("EkleyenKullaniciAdiSoyadi"), ["AsilBelgeKayitTarihi"] = HeaderValue("EklemeZamani") ?? now,
                ["AsilBelgeDuzeltenKullanici"] = string.IsNullOrWhiteSpace(HeaderText("DuzeltenKullaniciAdiSoyadi")) ? HeaderText("EkleyenKullaniciAdiSoyadi") : HeaderText("DuzeltenKullaniciAdiSoyadi"),
                ["AsilBelgeDuzeltmeTarihi"] = HeaderValue("DuzeltmeZamani") ?? HeaderValue("EklemeZamani"), ["BelgeNo"] = "", ["DefterCekildi"] = false, ["Durumu"] = (short)0, ["KaynakTuru"] = mode.Module,
                ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
            // Here lines go through SourcePostingWrite, so their decimals pass the same conversion
            // as the header.
            foreach (var line in plan.Lines)
                await SourcePostingWrite("MuhasebeFisDetaylari", "Id", 0, new()
                {
                    ["FisId"] = id, ["HesapId"] = line.HesapId, ["KarsiHesap"] = line.KarsiHesapId, ["Borc"] = line.Borc, ["Alacak"] = line.Alacak,
                    ["Tutar"] = line.Borc + line.Alacak, ["GirisCikisKodu"] = (short)(line.Borc > 0 ? -1 : 1), ["Aciklama"] = description,
                    ["Durumu"] = (short)0, ["BolumKodu"] = department, ["GizliBelge"] = hidden, ["KayitTarihi"] = now, ["KaynakBelgeReferans"] = documentId,
                    ["KaynakBelgeTuru"] = mode.Module, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = line.MasrafMerkeziId, ["ProjeKoduId"] = line.ProjeKoduId, ["SirketKodu"] = bank.Company,
                    ["Tarih"] = plan.Date, ["Turu"] = (short)1, ["DovizTuru"] = line.DovizTuru, ["DovizKuru"] = line.DovizKuru, ["DovizTutari"] = line.DovizTutari
                }, ct);
            await RoundSourcePosting(id, state, department, plan.Date, hidden, actor, ct);
            // SQL computes the difference directly. An absolute difference up to 0.05 is accepted:
            // 100.03 against 100.00 passes, while 100.06 against 100.00 is rejected.
            var rows = await Rows("SELECT SUM(Borc)-SUM(Alacak) Difference FROM dbo.MuhasebeFisDetaylari WHERE SirketKodu=@company AND FisId=@id", ct, ("@company", bank.Company), ("@id", id));
            var sum = rows.Single();
            if (Math.Abs(Convert.ToDecimal(sum["Difference"])) > 0.05m)
                throw new BrivoVel.Application.CardRuleException("Muhasebe fişinin SQL tutarlarında kaynak toleransı aşan fark var. İşlem geri alındı.", 409);
            await ErpNumbering.Consume(db, tx, scope, number.Mode, number.Id, number.Preview, ct);
            await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Finans belgesinden muhasebe fişi · " + HeaderText("No"), true, ct);
            result.Add(id);
            // For bank documents, a plan with a positive DetailId also links that bank movement
            // row to its own voucher.
            if (mode.Kind == BrivoVel.Application.AccountingCodes.DocumentAccountingKind.Bank && plan.DetailId > 0)
                await Write("BankaHareketleri", "ID", plan.DetailId, new() { ["MuhasebeFisId"] = id }, ct);
        }
        // The source row is linked to the last voucher created, even when several were written.
        await Write(mode.Table, mode.Key, documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = result[^1] }, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, mode.Module, 1, documentId,
            "Finans belgesi muhasebeleştirildi · " + HeaderText("No"), false, ct);
        return result.ToArray();
    }

    /// <summary>
    /// Posts a fixed-asset purchase or sale document as one voucher. It has an access check and a
    /// duplicate guard for source type 12, takes only "standard" numbering options, and writes its
    /// lines through SourcePostingLines.
    /// </summary>
    internal async Task<int> FixedAsset(int documentId, Dictionary<string, object?> header, BrivoVel.Application.AccountingCodes.FixedAssetPostingPlan plan, DocumentAccountingState state, string department, bool triState, CancellationToken ct)
    {
        if (!bank.Access.Unrestricted && !bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        var existing = await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakBelgeTuru=12 AND KaynakBelgeReferans=@id", ct, ("@company", bank.Company), ("@id", documentId));
        if (existing.Count > 0) throw new BrivoVel.Application.CardRuleException("Demirbaş belgesine ait muhasebe hareketi zaten var.", 409);
        var numbering = new ErpNumberScope(bank.Company, bank.UserId, department, 11, 1);
        var options = await ErpNumbering.Read(db, tx, numbering, ct);
        var number = options.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "") ?? throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numara şablonu tanımlayın.", 409);
        var duplicate = await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no", ct, ("@company", bank.Company), ("@no", number.Preview));
        if (duplicate.Count > 0) throw new BrivoVel.Application.CardRuleException("Muhasebe fişi numarası kullanılıyor.", 409);
        var actor = bank.UserName + " · Web App"; var now = DateTime.Now;
        // Turu 1 selects the purchase title, and any other value selects the sale title. A missing
        // key throws, and a null value converts to 0, which gives the sale title.
        var kind = Convert.ToInt32(header["Turu"]) == 1 ? "Demirbaş Alım Faturası" : "Demirbaş Satış Faturası";
        // The voucher's BelgeNo is the document's BelgeNo, or its No when BelgeNo is blank.
        var invoiceNo = string.IsNullOrWhiteSpace(Field(header, "BelgeNo")) ? Field(header, "No") : Field(header, "BelgeNo");
        // For example, No "DB-3", BelgeNo "F9", Aciklama "x" and plan text "y" give
        // "DB-3,F9,<title>,x,y". With a blank BelgeNo, the "F9," part is left out.
        var description = Field(header, "No") + "," + (string.IsNullOrWhiteSpace(Field(header, "BelgeNo")) ? "" : Field(header, "BelgeNo") + ",") + kind + "," + Field(header, "Aciklama") + "," + plan.Description;
        description = description.Length > 500 ? description[..500] : description;
        // A non-bool or missing value becomes null, and null stays null only when triState is
        // true.
        var hidden = header.GetValueOrDefault("GizliBelge") as bool?;
        if (!triState && !hidden.HasValue) hidden = false;
        var id = await Write("MuhasebeFisleri", "Id", 0, new() { ["No"] = number.Preview, ["Turu"] = 1, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = plan.Date,
            ["Aciklama"] = description, ["Aciklama2"] = Field(header, "Aciklama"), ["Aciklama3"] = kind, ["Aciklama4"] = Field(header, "No"), ["Aciklama5"] = Field(header, "BelgeNo"),
            ["FormBaBs"] = true, ["EdefterBelgeNo"] = Field(header, "No"), ["EdefterBelgeTarihi"] = plan.Date, ["EDefterBelgeTuru"] = 1, ["EDefterBelgeTuruYazi"] = "Fatura", ["EdefterBelgeYok"] = false,
            ["EdefterOdemeKaydiDegil"] = true, ["EdefterOdemeTuru"] = 0, ["EdefterOdemeTuruYazi"] = "", ["GizliBelge"] = hidden, ["Kaydeden"] = actor, ["KayitTarihi"] = now,
            ["EkleyenKullaniciId"] = bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EklemeZamani"] = now, ["BelgeNo"] = invoiceNo, ["DefterCekildi"] = false, ["Durumu"] = 0, ["KaynakTuru"] = 12,
            ["Ozelkod"] = "", ["YevmiyeNo"] = -1, ["Tutar"] = plan.Lines.Sum(l => l.Borc) }, ct);
        // Lines reference this document as source type 12 and are rounded when the company asks
        // for it.
        await SourcePostingLines(id, 12, documentId, plan.Date, plan.Lines, state, description, department, hidden, actor, now, ct);
        // Marks the fixed-asset document as posted, keyed by BelgeId.
        await Write("DemirbasBelgeleri", "BelgeId", documentId, new() { ["Muhasebelesti"] = true, ["MuhasebeFisId"] = id }, ct);
        await ErpNumbering.Consume(db, tx, numbering, number.Mode, number.Id, number.Preview, ct);
        await ErpBusinessLog.Write(db, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 11, 1, id, "Demirbaş belgesinden muhasebe fişi · " + Field(header, "No"), true, ct);
        return id;
    }

    /// <summary>
    /// Passes the values through SqlErpDecimalConversion.Generated with the table's schema, and
    /// then through Write. Write reads the schema again before it validates.
    /// </summary>
    private async Task<int> SourcePostingWrite(string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var meta = await SqlRecordSchema.Read(db, tx, table, commandTimeout, ct);
        return await Write(table, key, id, SqlErpDecimalConversion.Generated(meta, values), ct);
    }

    /// <summary>
    /// Optional rounding of a written voucher. It reloads the voucher's lines, lets
    /// AccountingPostingRounding adjust them, writes the adjusted amounts back, and books any
    /// remaining difference to a configured account while raising the header Tutar by that amount.
    /// </summary>
    private async Task RoundSourcePosting(int id, DocumentAccountingState state, string department, DateTime date, bool? hidden, string actor, CancellationToken ct)
    {
        // Does nothing unless the company flag is exactly true, so null counts as off.
        if (state.Company.MuhasebelestirmeAnindaYuvarlamaYapilsin != true) return;
        // The account lookup is keyed by Id. A duplicate Id in the snapshot makes ToDictionary
        // throw, and a line whose HesapId is missing from the snapshot makes the lookup below
        // throw KeyNotFoundException.
        var accounts = state.Snapshot.MuhasebeHesapPlani.ToDictionary(a => a.Id);
        // Lines are read in Id order, so the rounding routine sees them in the order they were
        // inserted.
        var rows = await Rows("SELECT Id,HesapId,Borc,Alacak FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", id), ("@company", bank.Company));
        var lines = rows.Select(r => new BrivoVel.Application.PostingRoundingLine(
            Convert.ToInt32(r["Id"]), Convert.ToInt32(r["HesapId"]), accounts[Convert.ToInt32(r["HesapId"])].Kod ?? "",
            Convert.ToDecimal(r["Borc"]), Convert.ToDecimal(r["Alacak"]))).ToArray();
        var method = state.Company.MuhasebelestirmeYuvarlamaMetodu ?? 0;
        // A missing method counts as 0. Method 1 requires the debit-side difference account code
        // to be set.
        if (method == 1 && string.IsNullOrWhiteSpace(state.Company.MuhasebelestirmeYuvarlamaFarkHesabiBorc))
            throw new ArgumentException("Muhasebe yuvarlama hesabı kodu girilmemiş.");
        // When the company sets no tolerance, 0.1 is used.
        var result = BrivoVel.Application.AccountingPostingRounding.Apply(lines, method, state.Company.MuhasebelestirmeYuvarlamaFarkTolerans ?? .1m);
        // Each line returned by the rounding routine is updated by its Id, with only Borc and
        // Alacak replaced.
        foreach (var line in result.Lines)
            await SourcePostingWrite("MuhasebeFisDetaylari", "Id", line.Id, new() { ["Borc"] = line.Debit, ["Alacak"] = line.Credit }, ct);
        if (result.DifferenceToAccount == 0) return;
        // A negative difference is booked as a debit and a positive one as a credit. For example,
        // -0.02 adds a 0.02 debit row.
        var debit = result.DifferenceToAccount < 0;
        // A credit difference uses the credit-side account when its code is set. Every other case
        // uses the debit-side code.
        var code = !debit && !string.IsNullOrEmpty(state.Company.MuhasebelestirmeYuvarlamaFarkHesabiAlacak) ? state.Company.MuhasebelestirmeYuvarlamaFarkHesabiAlacak : state.Company.MuhasebelestirmeYuvarlamaFarkHesabiBorc;
        var accountRows = await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", bank.Company), ("@code", code));
        // If the credit-side code finds no account, the debit-side code is tried as a fallback.
        // SingleOrDefault throws when a code matches more than one account.
        var account = accountRows.SingleOrDefault() ?? (!debit ? (await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", bank.Company), ("@code", state.Company.MuhasebelestirmeYuvarlamaFarkHesabiBorc))).SingleOrDefault() : null);
        if (account == null) throw new ArgumentException("Muhasebe yuvarlama hesabı bulunamadı.");
        // The row stores the absolute amount, and the side it goes on is set by debit.
        var amount = Math.Abs(result.DifferenceToAccount);
        // The difference row has no counter account, cost centre or project, and is booked in
        // currency type 1 at rate 1.
        await SourcePostingWrite("MuhasebeFisDetaylari", "Id", 0, new()
        {
            ["FisId"] = id, ["SirketKodu"] = bank.Company, ["BolumKodu"] = department, ["Tarih"] = date, ["Turu"] = (short)1, ["Durumu"] = (short)0,
            ["HesapId"] = Convert.ToInt32(account["Id"]), ["KarsiHesap"] = 0, ["Borc"] = debit ? amount : 0m, ["Alacak"] = debit ? 0m : amount,
            ["Tutar"] = amount, ["GirisCikisKodu"] = (short)(debit ? -1 : 1), ["Aciklama"] = "Yuvarlama Farkı", ["Aciklama2"] = "",
            ["Aciklama3"] = "", ["Aciklama4"] = "", ["Aciklama5"] = "", ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["DovizTutari"] = amount,
            ["GizliBelge"] = hidden, ["KayitTarihi"] = DateTime.Now, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = 0, ["ProjeKoduId"] = 0
        }, ct);
        // ISNULL treats a null Tutar as 0. The amount is added whichever side the difference row
        // is on, so a 0.03 credit difference also raises Tutar by 0.03.
        using var command = new SqlCommand("UPDATE dbo.MuhasebeFisleri SET Tutar=ISNULL(Tutar,0)+@amount WHERE Id=@id AND SirketKodu=@company", db, tx) { CommandTimeout = commandTimeout };
        command.Parameters.AddWithValue("@amount", amount);
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@company", bank.Company);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Inserts the given lines as details of voucher id, with the given source module, document
    /// reference, date, text and hidden flag, and then rounds the voucher. It is shared by Dekont,
    /// FixedAssetDepreciation and FixedAsset.
    /// </summary>
    private async Task SourcePostingLines(int id, int sourceModule, int documentId, DateTime date, IReadOnlyList<BrivoVel.Application.AccountingCodes.DocumentAccountingProjection.MuhasebeFisDetayi> lines, DocumentAccountingState state, string description, string department, bool? hidden, string actor, DateTime now, CancellationToken ct)
    {
        foreach (var l in lines)
            await Write("MuhasebeFisDetaylari", "Id", 0, new() { ["FisId"] = id, ["HesapId"] = l.HesapId, ["KarsiHesap"] = l.KarsiHesapId, ["Borc"] = l.Borc, ["Alacak"] = l.Alacak, ["Tutar"] = l.Borc + l.Alacak, ["GirisCikisKodu"] = l.Borc > 0 ? -1 : 1, ["Aciklama"] = description, ["Durumu"] = 0, ["BolumKodu"] = department, ["GizliBelge"] = hidden, ["KayitTarihi"] = now, ["KaynakBelgeReferans"] = documentId, ["KaynakBelgeTuru"] = sourceModule, ["KayıtEden"] = actor, ["MasrafMerkeziId"] = l.MasrafMerkeziId, ["ProjeKoduId"] = l.ProjeKoduId, ["SirketKodu"] = bank.Company, ["Tarih"] = date, ["Turu"] = 1, ["DovizTuru"] = l.DovizTuru, ["DovizKuru"] = l.DovizKuru, ["DovizTutari"] = l.DovizTutari }, ct);
        await RoundSourcePosting(id, state, department, date, hidden, actor, ct);
    }

    // Muhasebe fişi açıklamaları 500 karakterle sınırlı; belge ve hareket
    // açıklamaları değiştirilmez, yalnız fiş kolonuna sığan bir kopyası yazılır.
    internal static string Field(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Length is counted in UTF-16 code units. For example, a 600-unit text keeps its first 500.
    /// </summary>
    internal static string Clip(string text) => text.Length <= 500 ? text : text[..500];
}
