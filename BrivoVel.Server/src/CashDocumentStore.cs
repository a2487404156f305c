/*
 * Stores and maintains cash vouchers in dbo.KasaFisleri. It opens, saves, deletes and runs
 * commands on them, and keeps each voucher's side records in step: customer and bank ledger rows,
 * cheque/note state, credit card installments and the paired counter voucher. Most entry points
 * either start a serializable transaction or join a caller's one, put it in the shared transaction
 * field that every query helper uses, and clear it in a finally block. Concurrency is optimistic:
 * Open hands out a SHA-256 hash of the voucher graph, and Save, Delete and Command recompute it
 * and refuse to write when it differs. Editing first undoes the old side records through
 * RemoveLedgers, UndoCheque and UndoCardPayments, then validates and writes header and side
 * records again. In the write paths the injected verifySource action runs before work starts and
 * again just before commit.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Sunucu kasa otoritesi. Durum/hareket/son değer kararı ve UPDATE-INSERT eşliği bu sınıftadır.
internal sealed class CashDocumentStore(SqlConnection connection, CashWriteContext context, int timeout, Action verifySource)
{
    /// <summary>
    /// The constructor values are kept in fields; timeout is passed to every command and row read
    /// this class issues, and verifySource is invoked around write transactions.
    /// </summary>
    private SqlConnection connection = connection;
    private CashWriteContext context = context;
    private int timeout = timeout;
    private Action verifySource = verifySource;
    /// <summary>
    /// Transaction used by every helper (Rows, Execute and the INSERT commands). Entry points
    /// assign it before their first query and reset it in finally. SaveInTransaction,
    /// CreateFinanceEntry, the station methods and SaveLinkedCustomerReceipt refuse to start when
    /// it is already set. Save joins it instead of opening its own transaction when it is non-null.
    /// </summary>
    private SqlTransaction? transaction;
    /// <summary>
    /// Collection id of the station receipt being deleted, nonzero only inside StationDeletePreview
    /// and DeleteStationReceipt. While it is set, GuardExternalLinks tolerates the
    /// IstasyonVardiyaGelirleri link of that one collection, and StationLedgerMatches may accept
    /// the customer ledger row.
    /// </summary>
    private int deletingStationCollection;
    /// <summary>
    /// Text that Marker appends to or strips from descriptions when FxCommand converts or reverts a
    /// voucher; Marker tests for it case-insensitively, so it is never appended twice.
    /// </summary>
    private const string FxMarker = "Kasa hareket kur farkına dönüştürülmüş";

    private static readonly string CashFields =
        "Turu,Tarih,VadeTarihi,KasaId,No,BolumKodu,Borc,Alacak,Toplam,DovizToplami,DovizKuru,DovizTuru,CariId,BankaHesapId,KrediKartId,CekSenId,ProjeId,PlasiyerId,IslemFisiMuhasebeHesapId,Aciklama,EkAciklama,GizliAciklama,Ozelkod,BelgeNo,Durumu,GizliBelge";

    // Toplu kayıt yalnız yeni tahsilat, ödeme veya virman fişlerini kabul eder.
    internal async Task<int[]> SaveBatch(CashBatchSave input, CancellationToken ct)
    {
        // Rejects the whole batch unless it has 1 to 200 items, all of one type, all new (Id 0)
        // and of type 1, 2 or 91. Example: types [1, 1, 2] give two distinct types, so the batch
        // is refused before any database work.
        if (input.Items == null || input.Items.Count < 1 || input.Items.Count > 200
            || input.Items.Select(r => r.Type).Distinct().Count() != 1
            || input.Items.Any(r => r.Id != 0
                || r.Type is not (1 or 2 or 91)))
            throw new ArgumentException("Toplu işlem 1–200 yeni tahsilat, ödeme veya virman fişi içermelidir.");
        // The injected source check runs before the transaction is opened.
        this.verifySource();
        // One serializable transaction covers every item. Because the field is set below, each
        // Save call sees an existing transaction, joins it and does not commit. If any Save
        // throws, the using disposal rolls back the uncommitted transaction, so no voucher of the
        // batch is kept.
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            List<int> ids = [];
            // Ids are returned in the order of input.Items.
            foreach (CashDocumentSave input1 in input.Items)
                ids.Add(await this.Save(input1, ct));
            // The source check runs again after all writes and before the single commit.
            this.verifySource();
            await tx.CommitAsync(ct);
            return ids.ToArray();
        }
        finally { this.transaction = null; }
    }

    private async Task<int> CreditCardBank(int id, CancellationToken ct)
    {
        // Loads the card together with its bank account of the same company under HOLDLOCK.
        // SingleOrDefault throws when no row matches, and also throws when the join yields several
        // rows.
        Dictionary<string, object?> row = (await this.Rows("SELECT k.BankaHesapId,k.YetkiKodu,b.BolumKodu,b.Aktif FROM dbo.KrediKartlari k WITH(HOLDLOCK) JOIN dbo.BankaHesaplari b WITH(HOLDLOCK) ON b.ID=k.BankaHesapId AND b.SirketKodu=k.SirketKodu WHERE k.Id=@id AND k.SirketKodu=@company", ct, ("@id", id), ("@company", this.context.Company)))
            .SingleOrDefault() ?? throw new ArgumentException("Kredi kartı/banka ilişkisi bulunamadı.");
        // The card's auth code and the bank account's department must both be allowed. Aktif
        // blocks only when it is a bool false, so a null Aktif passes.
        if (!this.context.CanCode(row["YetkiKodu"]) || !this.context.CanDepartment(row["BolumKodu"]) || row["Aktif"] is bool a && !a)
            throw new ErpAccessDeniedException();
        // Save stores this bank account id as the BankId of a type 72 voucher.
        return I(row, "BankaHesapId");
    }

    private async Task PayCardInstallments(CashDocumentSave input, int id, decimal total, CancellationToken ct)
    {
        // Repeats the card and bank access check before any installment is touched.
        await this.CreditCardBank(input.CreditCardId, ct);
        // Unpaid rows (Odendi 0 or null) of the card, oldest Vade first and then ID, locked with
        // UPDLOCK so that a concurrent payment waits.
        List<Dictionary<string, object?>> rows = await this.Rows("SELECT d.ID,d.Tutar FROM dbo.KrediKartHarcamaDetay d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.KrediKartlari k WITH(HOLDLOCK) ON k.Id=d.KrediKartId WHERE k.SirketKodu=@company AND k.Id=@card AND (d.Odendi=0 OR d.Odendi IS NULL) ORDER BY d.Vade,d.ID", ct, ("@company", this.context.Company), ("@card", input.CreditCardId));
        decimal remaining = total;
        // Spreads total over the installments in that order. Example: 250 over rows of 100, 100
        // and 100 writes 100, 100 and 50, then stops. Each touched row gets Odendi=1 and
        // OdemeKasaId set to this voucher, which UndoCardPayments later uses to find it. Rows with
        // a zero or negative Tutar are skipped.
        foreach (Dictionary<string, object?> row in rows)
        {
            if (remaining <= 0) break;
            decimal amount = Math.Min(remaining, N(row, "Tutar"));
            if (amount <= 0) continue;
            // The WHERE repeats the unpaid and company conditions, so a row paid in the meantime
            // is not changed.
            await this.Execute("UPDATE d SET OdenenTutar=@amount,Odendi=1,OdemeKasaId=@cash FROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId WHERE d.ID=@id AND k.Id=@card AND k.SirketKodu=@company AND (d.Odendi=0 OR d.Odendi IS NULL)", ct, ("@amount", amount), ("@cash", id), ("@id", I(row, "ID")), ("@card", input.CreditCardId), ("@company", this.context.Company));
            remaining -= amount;
        }
    }

    private async Task UndoCardPayments(Dictionary<string, object?> root, CancellationToken ct)
    {
        // Only type 72 vouchers pay installments; all other types return at once.
        if (I(root, "Turu") != 72) return;
        // Resets every installment of the stored card whose OdemeKasaId is this voucher to unpaid
        // with a paid amount of 0, including a row that was only partly covered.
        await this.Execute("UPDATE d SET Odendi=0,OdenenTutar=0,OdemeKasaId=0 FROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId WHERE d.OdemeKasaId=@id AND k.SirketKodu=@company AND k.Id=@card", ct, ("@id", I(root, "ID")), ("@company", this.context.Company), ("@card", I(root, "KrediKartId")));
    }

    private async Task<Dictionary<string, object?>> Cheque(int type, int id, CancellationToken ct)
    {
        // Types 30 and 31 read dbo.Cekler; every other type reads dbo.Senetler. Both SELECTs alias
        // columns to the same key set: cheques report ParcaliTahsilati as 0, and note rows report
        // empty bank fields and BankaId 0, so callers read either shape with the same keys.
        // VerenCariId exists only in the note shape.
        string query = type is 30 or 31
            ? "SELECT Id,No,Tur,Durumu,Tutar,DovizTutari,DovizTuru,BorcluAdi,BorcluVergiNoTckNo,Banka,BankaId,BankaHesapNo,BankaIBAN,CAST(0 AS decimal(28,8)) ParcaliTahsilati FROM dbo.Cekler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company"
            : "SELECT Id,No,Tur,Durumu,Tutar,DovizTutari,DovizTuru,BorcluAdi,BorcluVergiNoTckNo,VerenCariId,N'' Banka,0 BankaId,N'' BankaHesapNo,N'' BankaIBAN,ParcaliTahsilati FROM dbo.Senetler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company";
        // The row stays locked with UPDLOCK,HOLDLOCK until the transaction ends; a missing row
        // throws.
        return (await this.Rows(query, ct, ("@id", id), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ArgumentException("Şirketin çek/senet kaydı bulunamadı.");
    }

    private async Task ValidateCheque(CashDocumentSave input, int currency, CancellationToken ct)
    {
        Dictionary<string, object?> asset = await this.Cheque(input.Type, input.ChequeId, ct);
        // Types 31 and 35 count as incoming and require Tur 2 with Durumu 0 or 1; every other
        // cheque type requires Tur 1 with Durumu 0.
        bool incoming = input.Type is 31 or 35;
        if (I(asset, "Tur") != (incoming ? 2 : 1) || (incoming ? I(asset, "Durumu") is not (0 or 1) : I(asset, "Durumu") != 0)) throw new CardRuleException("Çek/senet türü veya durumu bu işlem için uygun değil.");
        // A stored DovizTuru of 0 counts as 1, so such an asset matches a currency-1 voucher.
        if (Math.Max(1, I(asset, "DovizTuru")) != currency) throw new ArgumentException("İşlem dövizi çek/senet döviziyle aynı olmalıdır.");
        // The open amount is DovizTutari when that is nonzero, otherwise Tutar, minus what has
        // already been collected in parts.
        decimal forex = N(asset, "DovizTutari") != 0 ? N(asset, "DovizTutari") : N(asset, "Tutar");
        decimal remaining = forex - N(asset, "ParcaliTahsilati");
        // Only type 34 may take part of the remaining amount; every other type must move exactly
        // what is left. Example: forex 1000 with 300 collected leaves 700. Type 34 accepts any
        // amount above 0 up to 700, other types accept only 700, and an amount of 0 or less is
        // always refused.
        if (input.Amount <= 0 || input.Amount > remaining || (input.Type != 34 && input.Amount != remaining)) throw new ArgumentException("Çek/senet tutarı kalan tutarla uyuşmuyor.");
    }

    private async Task WriteCheque(CashDocumentSave input, int id, CancellationToken ct)
    {
        // Re-reads the asset in the same transaction. ValidateCheque has already checked it, and
        // the locks it took keep the row unchanged.
        Dictionary<string, object?> asset = await this.Cheque(input.Type, input.ChequeId, ct);
        // For type 34 the new collected total adds this amount; other types leave ParcaliTahsilati
        // as it was.
        bool partial = input.Type == 34;
        decimal paid = partial ? N(asset, "ParcaliTahsilati") + input.Amount : N(asset, "ParcaliTahsilati");
        // The status becomes 8 for a full movement, or when partial collections reach DovizTutari,
        // or Tutar when that is zero. For
        // example, 300 already collected plus 700 now gives 1000, so the status is 8; 200 now
        // gives 500, so the status is kept.
        int next = !partial || paid >= (N(asset, "DovizTutari") != 0 ? N(asset, "DovizTutari") : N(asset, "Tutar")) ? 8 : I(asset, "Durumu");
        // Text copied from the asset into the movement row. ValidateStorage checks these strings
        // against the column lengths of dbo.CekSenetHareketleri before the INSERT, and each key
        // becomes an @-parameter of the same name.
        Dictionary<string, object?> values = new()
        {
            ["Aciklama"] = CashRules.TypeName(input.Type), ["Banka"] = S(asset, "Banka"),
            ["BankaHesapNo"] = S(asset, "BankaHesapNo"), ["BankaIBAN"] = S(asset, "BankaIBAN"),
            ["BorcluAdi"] = S(asset, "BorcluAdi"), ["BorcluVergiNoTckNo"] = S(asset, "BorcluVergiNoTckNo")
        };
        await this.ValidateStorage("CekSenetHareketleri", values, ct);
        await using SqlCommand insert = new("INSERT dbo.CekSenetHareketleri(KasaFisId,CekSenetId,Tur,CekSenetTuru,OncekiDurum,SonrakiDurumu,SonDurum,Cek,Senet,SirketKodu,BolumKodu,Tarih,ProjeId,PlasiyerId,CariId,BordroId,Banka,BankaId,BankaHesapNo,BankaIBAN,BorcluAdi,BorcluVergiNoTckNo,Aciklama) VALUES(@id,@asset,@type,@assetType,@old,@next,@last,@check,@note,@company,@dept,@date,@project,@salesperson,0,0,@Banka,@bank,@BankaHesapNo,@BankaIBAN,@BorcluAdi,@BorcluVergiNoTckNo,@Aciklama)", this.connection, this.transaction) { CommandTimeout = this.timeout };
        foreach (var pair in values) insert.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
        // OncekiDurum keeps the asset's current status and SonrakiDurumu the new one. UndoCheque
        // later requires the asset to still show SonrakiDurumu and then restores OncekiDurum.
        // SonDurum is true except for partial collections. Cek is set for types 30 and 31, and
        // Senet for 32 and 35.
        foreach (var p in new (string, object?)[]{("@id",id),("@asset",input.ChequeId),("@type",CashDocumentRules.ChequeMovement(input.Type)),("@assetType",I(asset,"Tur")),("@old",I(asset,"Durumu")),("@next",next),("@last",!partial),("@check",input.Type is 30 or 31),("@note",input.Type is 32 or 35),("@company",this.context.Company),("@dept",input.Department),("@date",input.Date),("@project",input.ProjectId),("@salesperson",input.SalespersonId),("@bank",I(asset,"BankaId"))}) insert.Parameters.AddWithValue(p.Item1,p.Item2??DBNull.Value);
        await insert.ExecuteNonQueryAsync(ct);
        // Cheques change only their status.
        if (input.Type is 30 or 31) await this.Execute("UPDATE dbo.Cekler SET Durumu=@next WHERE Id=@asset AND SirketKodu=@company", ct, ("@next", next), ("@asset", input.ChequeId), ("@company", this.context.Company));
        else
        {
            // Notes also store the new collected total. For non-partial types, paid equals the old
            // value, so only the status changes.
            await this.Execute("UPDATE dbo.Senetler SET Durumu=@next,ParcaliTahsilati=@paid WHERE Id=@asset AND SirketKodu=@company", ct, ("@next", next), ("@paid", paid), ("@asset", input.ChequeId), ("@company", this.context.Company));
            // A partial collection is also recorded in dbo.ParcaliSenetTahsilati, with amounts
            // measured from Tutar. Example: Tutar 1000, 300 collected before and 200 now give
            // OncekiSenetTutari 700 and KalanTutar 500. UndoCheque subtracts these TahsilatTutari
            // values again.
            if (partial) await this.Execute("INSERT dbo.ParcaliSenetTahsilati(SirketKodu,Tarih,OncekiSenetTutari,TahsilatTutari,KasaFisId,KalanTutar,SenetId,Ekleyen,EklemeTarihi) VALUES(@company,@date,@previous,@amount,@id,@remaining,@asset,@user,@now)", ct, ("@company", this.context.Company), ("@date", input.Date), ("@previous", N(asset, "Tutar") - N(asset, "ParcaliTahsilati")), ("@amount", input.Amount), ("@id", id), ("@remaining", N(asset, "Tutar") - paid), ("@asset", input.ChequeId), ("@user", this.context.UserName + " · Web App"), ("@now", DateTime.Now));
        }
    }

    private async Task UndoCheque(Dictionary<string, object?> root, CancellationToken ct)
    {
        int type = I(root, "Turu");
        // Non-cheque types have nothing to undo.
        if (type is not (30 or 31 or 32 or 34 or 35)) return;
        Dictionary<string, object?> asset = await this.Cheque(type, I(root, "CekSenId"), ct);
        // All movement rows written for this voucher, locked.
        List<Dictionary<string, object?>> links = await this.Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE KasaFisId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", I(root, "ID")), ("@company", this.context.Company));
        // Undo is allowed only in the exact state WriteCheque left: one movement row, pointing at
        // this asset, of the expected movement type, with the asset status still equal to that
        // row's SonrakiDurumu. Any other state means the asset has moved on, so the voucher cannot
        // be reverted.
        if (links.Count != 1 || I(links[0], "CekSenetId") != I(asset, "Id") || I(links[0], "Tur") != CashDocumentRules.ChequeMovement(type) || I(asset, "Durumu") != I(links[0], "SonrakiDurumu")) throw new CardRuleException("Çek/senet hareketi sonradan değişmiş; geri alınamadı.");
        // Also refuses when the asset has a later movement (a higher Id with the same Cek flag in
        // this company), since restoring the old status would overwrite that movement.
        if ((await this.Rows("SELECT TOP(1) Id FROM dbo.CekSenetHareketleri WITH(HOLDLOCK) WHERE CekSenetId=@asset AND Cek=@check AND SirketKodu=@company AND Id>@link", ct, ("@asset", I(asset, "Id")), ("@check", type is 30 or 31), ("@company", this.context.Company), ("@link", I(links[0], "Id")))).Count > 0) throw new CardRuleException("Çek/senet üzerinde daha sonraki hareketler var.");
        // A cheque simply gets its previous status back.
        if (type is 30 or 31) await this.Execute("UPDATE dbo.Cekler SET Durumu=@old WHERE Id=@asset AND SirketKodu=@company", ct, ("@old", I(links[0], "OncekiDurum")), ("@asset", I(asset, "Id")), ("@company", this.context.Company));
        else
        {
            // Partial collections recorded by this voucher. Once any of them is approved, the
            // voucher can no longer be reverted.
            List<Dictionary<string, object?>> payments = await this.Rows("SELECT TahsilatTutari,TahsilatiOnaylandi FROM dbo.ParcaliSenetTahsilati WITH(UPDLOCK,HOLDLOCK) WHERE KasaFisId=@id AND SenetId=@asset AND SirketKodu=@company", ct, ("@id", I(root, "ID")), ("@asset", I(asset, "Id")), ("@company", this.context.Company));
            if (payments.Any(r => B(r, "TahsilatiOnaylandi"))) throw new CardRuleException("Parçalı tahsilat onaylanmış.");
            // Takes this voucher's collections out of the running total. Example: ParcaliTahsilati
            // 500 with 200 recorded here leaves 300. A negative result means the stored totals
            // disagree, and the undo stops.
            decimal paid = N(asset, "ParcaliTahsilati") - payments.Sum(r => N(r, "TahsilatTutari"));
            if (paid < 0) throw new CardRuleException("Parçalı senet toplamı tutarsız.");
            await this.Execute("UPDATE dbo.Senetler SET Durumu=@old,ParcaliTahsilati=@paid WHERE Id=@asset AND SirketKodu=@company", ct, ("@old", I(links[0], "OncekiDurum")), ("@paid", paid), ("@asset", I(asset, "Id")), ("@company", this.context.Company));
            await this.Execute("DELETE dbo.ParcaliSenetTahsilati WHERE KasaFisId=@id AND SenetId=@asset AND SirketKodu=@company", ct, ("@id", I(root, "ID")), ("@asset", I(asset, "Id")), ("@company", this.context.Company));
        }
        // The movement row is deleted last, after the asset has been restored.
        await this.Execute("DELETE dbo.CekSenetHareketleri WHERE Id=@link AND KasaFisId=@id AND SirketKodu=@company", ct, ("@link", I(links[0], "Id")), ("@id", I(root, "ID")), ("@company", this.context.Company));
    }

    private bool StationLedgerMatches(Dictionary<string, object?> header, Dictionary<string, object?> ledger)
    {
        // Applies only during a station receipt deletion; otherwise RemoveLedgers uses its normal
        // checks. The ledger row's currency must equal the voucher's.
        if (this.deletingStationCollection <= 0 || I(ledger, "DovizTuru") != I(header, "DovizTuru")) return false;
        // A type 1 voucher expects the customer amount on the Alacak side, every other type on the
        // Borc side. The opposite side must be 0, and the amount must equal Tutar.
        decimal amount = N(ledger, I(header, "Turu") == 1 ? "Alacak" : "Borc");
        // The TL amount and the foreign amount of the ledger row are both passed through
        // LinkedReceiptAmounts.Stored with 5 before being compared with the voucher's Toplam and
        // DovizToplami.
        return N(ledger, I(header, "Turu") == 1 ? "Borc" : "Alacak") == 0 && amount == N(ledger, "Tutar")
            && LinkedReceiptAmounts.Stored(amount, 5) == N(header, "Toplam")
            && LinkedReceiptAmounts.Stored(N(ledger, "DovizTutar"), 5) == N(header, "DovizToplami");
    }

    /// <summary>
    /// Every read goes through the current transaction field, so locks taken by the SELECT hints
    /// last until that transaction ends.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(this.connection, this.transaction, sql, this.timeout, ct, args);

    /// <summary>
    /// A missing key or a null value reads as 0.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) == null ? 0 : Convert.ToDecimal(r[key]);
    /// <summary>
    /// Casts N's decimal to int, dropping any fraction.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string key) => (int)N(r, key);
    /// <summary>
    /// Missing or null values read as an empty string.
    /// </summary>
    private static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Only a boxed true counts; false, null and missing keys all give false.
    /// </summary>
    private static bool B(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is true;

    /// <summary>
    /// Concurrency token: the SHA-256 of the value's JSON form, as uppercase hex. Open hands it
    /// out. Save, Delete, Command and the previews recompute it from the same source (the cash card
    /// row for new vouchers and card commands, Graph for existing vouchers) and reject any
    /// mismatch. A change to any serialized field in between therefore invalidates the token.
    /// </summary>
    private static string Version(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private async Task<Dictionary<string, object?>> Cash(int id, CancellationToken ct)
    {
        // Locks the cash card row for the rest of the transaction. A missing row is reported as
        // access denied, the same as a forbidden auth code.
        Dictionary<string, object?> row = (await this.Rows("SELECT ID,KasaKodu,Adi,DovizTuru,Aktif,BolumKodu,YetkiKodu,KilitTarihi,Kilitleyen FROM dbo.KasaKartlari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!this.context.CanCode(row["YetkiKodu"])) throw new ErpAccessDeniedException();
        return row;
    }
    private async Task GuardDate(Dictionary<string, object?> card, DateTime date, CancellationToken ct)
    {
        // Dates below the 1753 bound or in year 9999 and later are refused before any lock check.
        if (date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new ArgumentException("Fiş tarihi geçersiz.");
        // A card lock date blocks that day and every earlier day, compared by date only.
        if (card["KilitTarihi"] is DateTime lock_ && date.Date <= lock_.Date) throw new CardRuleException("Kasa geçmişi bu tarih için kilitli.");
        // A ModulKitleme row for module 4 or -1 whose range contains the date also blocks it;
        // Baslangic and Bitis are both inclusive.
        List<Dictionary<string, object?>> rows = await this.Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(4,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", this.context.Company), ("@date", date));
        if (rows.Count > 0) throw new CardRuleException("İşlem tarihi modül kilidi kapsamında.");
    }
    internal async Task<Dictionary<string, object?>> Document(int cashId, int id, CancellationToken ct)
    {
        // Checks access to the cash card first; only its exceptions matter here.
        _ = await this.Cash(cashId, ct);
        // The voucher must belong to both the given cash and the company; otherwise the caller
        // gets access denied.
        List<Dictionary<string, object?>> rows = await this.Rows("SELECT * FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND KasaId=@cash AND SirketKodu=@company", ct, ("@id", id), ("@cash", cashId), ("@company", this.context.Company));
        Dictionary<string, object?> row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!this.context.CanDepartment(row["BolumKodu"])) throw new ErpAccessDeniedException();
        // For a type 91 voucher, the paired voucher's cash id and rate are added as CounterCashId
        // and CounterRate. These extra keys live in the returned row, so they become part of Graph
        // and of the version hash.
        if (I(row, "Turu") == 91 && I(row, "KasaFisId") > 0)
        {
            List<Dictionary<string, object?>> counter = await this.Rows("SELECT KasaId,DovizKuru FROM dbo.KasaFisleri WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(row, "KasaFisId")), ("@company", this.context.Company));
            if (counter.SingleOrDefault() is { } c) { row["CounterCashId"] = I(c, "KasaId"); row["CounterRate"] = N(c, "DovizKuru"); }
        }
        // A linked customer must exist exactly once and pass the auth code check. Its code and
        // name are added as CustomerCode and CustomerName, which DeletedVoucherDetails reads for
        // the log.
        if (I(row, "CariId") > 0)
        {
            List<Dictionary<string, object?>> cariRows = await this.Rows("SELECT YetkiKodu,Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", I(row, "CariId")), ("@company", this.context.Company));
            if (cariRows.Count != 1 || !this.context.CanCode(cariRows[0]["YetkiKodu"])) throw new ErpAccessDeniedException();
            row["CustomerCode"] = cariRows[0]["Kodu"];
            row["CustomerName"] = cariRows[0]["Adi"];
        }
        return row;
    }
    private async Task GuardExisting(Dictionary<string, object?> row, CancellationToken ct)
    {
        // Re-checks cash access and the date locks against the voucher's stored date, not a newly
        // entered one.
        Dictionary<string, object?> cash = await this.Cash(I(row, "KasaId"), ct);
        await this.GuardDate(cash, Convert.ToDateTime(row["Tarih"]), ct);
        // Only admins or users with ChangeApproved can change an approved voucher.
        if (B(row, "Onaylandi") && !this.context.Admin && !this.context.ChangeApproved) throw new ErpAccessDeniedException();
        if (B(row, "Muhasebelesti") || I(row, "MuhasebeFisId") > 0) throw new CardRuleException("Önce bağlı muhasebe fişini muhasebe modülünden kaldırın.");
        // Any of these link columns above 0 means another module owns the voucher, and its key is
        // named in the message.
        foreach (string key in new[] { "SozlesmeOdemePlaniId", "SozlesmeId", "TaksitOdemeId", "PerakendeFisId", "PersonelFisDetayId", "ZiraatSicilIslemId", "DekontId", "KooperatifSicilFisId"}) if (I(row, key) > 0) throw new CardRuleException("Bu fiş " + key + " ilişkisiyle kaynak modüle bağlı. Kaynak modülden işlem yapın.");
        if (B(row, "Kilitlendi") || B(row, "EmaneteAlindi") || B(row, "KurFarkinaDonustu") || B(row, "SirketAktarildi")) throw new CardRuleException("Fiş kilitli, emanette, kur farkına dönüşmüş veya başka şirkete aktarılmış.");
        // A voucher referenced from dbo.Belgeler through KasaHareketId has to be handled through
        // that record.
        if ((await this.Rows("SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE KasaHareketId=@id AND SirketKodu=@company", ct, ("@id", I(row, "ID")), ("@company", this.context.Company))).Count > 0) throw new CardRuleException("Faturaya bağlı kasa fişini ilgili fatura üzerinden düzenleyin veya silin.");
        // Finally scans every other table that can point at the voucher.
        await this.GuardExternalLinks(row, ct);
    }
    /// <summary>
    /// Customer ledger rows written for this voucher (module 4), locked and ordered by ID;
    /// RemoveLedgers and ReceiptReference rely on this set.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> CustomerLedger(int id, CancellationToken ct) =>
        await this.Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=4 AND HareketBelgeId=@id AND SirketKodu=@company ORDER BY ID", ct, ("@id", id), ("@company", this.context.Company));
    private async Task<List<Dictionary<string, object?>>> BankLedger(int id, CancellationToken ct) =>
        await this.Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=4 AND HareketBelgeId=@id AND SirketKodu=@company ORDER BY ID", ct, ("@id", id), ("@company", this.context.Company));
    private async Task<object> Graph(int cashId, int id, CancellationToken ct)
    {
        // Gathers everything whose change should invalidate an open voucher; Version hashes the
        // resulting object. The main row comes from Document, so it includes the extra keys
        // Document adds.
        Dictionary<string, object?> main = await this.Document(cashId, id, ct);
        Dictionary<string, object?>? counter = null;
        if (I(main, "KasaFisId") > 0)
        {
            List<Dictionary<string, object?>> c = await this.Rows("SELECT KasaId,DovizKuru FROM dbo.KasaFisleri WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(main, "KasaFisId")), ("@company", this.context.Company));
            // The paired voucher is loaded through Document with its own cash id, so the user also
            // needs access to that cash. Single throws when the pair row is missing.
            counter = await this.Document(I(c.Single(), "KasaId"), I(main, "KasaFisId"), ct);
        }
        // Cheque types add the asset row and its movement rows, type 72 adds the installments it
        // paid, and vouchers with a DekontId add their dekont lines. For other vouchers these
        // parts are null or empty.
        Dictionary<string, object?>? cheque = I(main, "Turu") is 30 or 31 or 32 or 34 or 35 ? await this.Cheque(I(main, "Turu"), I(main, "CekSenId"), ct) : null;
        List<Dictionary<string, object?>> chequeLinks = cheque == null ? [] : await this.Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE KasaFisId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", id), ("@company", this.context.Company));
        List<Dictionary<string, object?>> installments = I(main, "Turu") == 72 ? await this.Rows("SELECT d.ID,d.Tutar,d.OdenenTutar,d.Odendi,d.OdemeKasaId FROM dbo.KrediKartHarcamaDetay d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.KrediKartlari k WITH(HOLDLOCK) ON k.Id=d.KrediKartId WHERE d.OdemeKasaId=@id AND k.SirketKodu=@company ORDER BY d.ID", ct, ("@id", id), ("@company", this.context.Company)) : [];
        List<Dictionary<string, object?>> dekont = I(main, "DekontId") > 0 ? await this.DekontRows(main, ct) : [];
        // The JSON, and therefore the hash, follows this property order and shape. Changing either
        // changes the version of every voucher, so tokens issued earlier stop matching.
        return new { main, counter, customer = await this.CustomerLedger(id, ct), bank = await this.BankLedger(id, ct), cheque, chequeLinks, installments, dekont };
    }
    internal async Task<object> Open(int cashId, int id, CancellationToken ct)
    {
        // The read runs in a serializable transaction so that the card, row and graph that are
        // hashed are read consistently. It commits without writing anything.
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            Dictionary<string, object?> card = await this.Cash(cashId, ct);
            Dictionary<string, object?>? row = id == 0 ? null : await this.Document(cashId, id, ct);
            // For a new voucher (id 0) the version is the hash of the cash card row, which is what
            // Save compares when input.Id is 0.
            object graph = id == 0 ? card : await this.Graph(cashId, id, ct);
            await tx.CommitAsync(ct);
            // Later commands echo scope back and refuse to run when it no longer equals the
            // context's Scope.
            return new { card, row, version = Version(graph), scope = this.context.Scope };
        }
        finally { this.transaction = null; }
    }
    private async Task<int> Execute(string sql, CancellationToken ct, params (string, object?)[] args)
    {
        await using SqlCommand command = new(sql, this.connection, this.transaction) { CommandTimeout = this.timeout };
        // Null parameter values are sent as DBNull. The returned affected-row count is what Delete
        // checks.
        foreach ((string key, object? value) in args) command.Parameters.AddWithValue(key, value ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(ct);
    }
    private async Task ValidateReferences(CashDocumentSave input, Dictionary<string, object?> card, CancellationToken ct, int existingCustomerId = 0)
    {
        // Quick entry is limited to new vouchers of types 1, 2, 70 and 71 whose currency equals
        // the cash currency, with a stored 0 counting as 1.
        if (input.QuickEntry && (input.Id != 0 || input.Type is not (1 or 2 or 70 or 71) || input.CurrencyId != Math.Max(1, I(card, "DovizTuru")))) throw new ArgumentException("Hızlı işlem türü veya kasa dövizi geçersiz.");
        // For quick bank types, the bank account's currency must match as well.
        if (input.QuickEntry && input.Type is 70 or 71)
        {
            List<Dictionary<string, object?>> bankRows = await this.Rows("SELECT DovizTuru FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.BankId), ("@company", this.context.Company));
            if (bankRows.SingleOrDefault() is not { } bank || Math.Max(1, I(bank, "DovizTuru")) != input.CurrencyId) throw new ArgumentException("Banka hesap döviz tipi kasa ile uyumsuz.");
        }
        // The department must be allowed for the user and must exist in the company. The cached
        // CompanyDepartments list is used when present; otherwise dbo.Bolumler is queried.
        if (!this.context.CanDepartment(input.Department)) throw new ErpAccessDeniedException();
        bool known = this.context.CompanyDepartments != null
            ? this.context.CompanyDepartments.Contains(input.Department)
            : (await this.Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company", ct, ("@dept", input.Department), ("@company", this.context.Company))).Count == 1;
        if (!known) throw new ArgumentException("Geçerli şirket bölümü seçin.");
        // Inactive cash cards are refused, except for source receipts (type 1 without quick
        // entry).
        if (!SourceReceipt(input) && !B(card, "Aktif")) throw new CardRuleException("Pasif kasaya kayıt yapılamaz.");
        await this.GuardDate(card, input.Date, ct);
        // The currency checked is the voucher's own or, when that is 0, the cash card's; it must
        // exist in dbo.Dovizturleri.
        if ((await this.Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@currency", ct, ("@currency", input.CurrencyId > 0 ? input.CurrencyId : Math.Max(1, I(card, "DovizTuru"))))).Count != 1) throw new ArgumentException("Geçerli işlem dövizi seçin.");
        if (!SourceReceipt(input))
        {
            // Outside source receipts, a currency of 1 or less, including a card currency of 0,
            // requires rate 1.
            if ((input.CurrencyId > 0 ? input.CurrencyId : I(card, "DovizTuru")) <= 1 && input.Rate != 1) throw new ArgumentException("TL kasada işlem kuru 1 olmalıdır.");
        }
        if (this.context.ProjectRequired && input.ProjectId <= 0) throw new ArgumentException("Şirket kuralı gereği proje seçin.");
        bool isCashIn = input.Type == 1;
        bool isCashOut = input.Type == 2;
        // Type 1 needs a salesperson when SalespersonRequired is set, and type 2 when
        // PurchaseSalespersonRequired is set.
        if ((isCashIn && this.context.SalespersonRequired) || (isCashOut && this.context.PurchaseSalespersonRequired))
            if (input.SalespersonId <= 0) throw new ArgumentException("Şirket kuralı gereği plasiyer seçin.");
        // Project and salesperson ids are optional and are checked against the company only when
        // above 0.
        if (input.ProjectId > 0 && (await this.Rows("SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.ProjectId), ("@company", this.context.Company))).Count != 1) throw new ArgumentException("Proje bu şirkette bulunamadı.");
        if (input.SalespersonId > 0 && (await this.Rows("SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id AND SirketKodu=@company", ct, ("@id", input.SalespersonId), ("@company", this.context.Company))).Count != 1) throw new ArgumentException("Satış Tems(Plasiyer) bu şirkette bulunamadı.");
        if (input.Type is 1 or 2)
        {
            List<Dictionary<string, object?>> rows = await this.Rows("SELECT Aktif,YetkiKodu,Turu,BolumKodu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", this.context.Company));
            Dictionary<string, object?> customer = rows.SingleOrDefault() ?? throw new ArgumentException("Cari seçin.");
            // A customer with a forbidden auth code is refused, and so is a customer of a hidden
            // type for non-admins.
            if (!this.context.CanCode(customer["YetkiKodu"]) || (!this.context.Admin && this.context.HiddenCustomerTypes is { } hidden && hidden.Contains((short)I(customer, "Turu")))) throw new ErpAccessDeniedException();
            // An inactive customer is accepted only when it is the customer already on the voucher
            // being edited. existingCustomerId is 0 for new vouchers, so a new voucher needs an
            // active customer.
            if (customer["Aktif"] is bool active && !active && input.CustomerId != existingCustomerId) throw new CardRuleException("Pasif cariyle işlem yapılamaz.");
        }
        if (input.Type is 70 or 71)
        {
            List<Dictionary<string, object?>> rows = await this.Rows("SELECT Aktif,DovizTuru,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.BankId), ("@company", this.context.Company));
            Dictionary<string, object?> bank = rows.SingleOrDefault() ?? throw new ArgumentException("Banka hesabı seçin.");
            // A bank account with Aktif false or a forbidden department is refused.
            if (bank["Aktif"] is bool active && !active || !this.context.CanDepartment(bank["BolumKodu"])) throw new ErpAccessDeniedException();
        }
        if (input.Type == 91)
        {
            // Type 91 needs a different counter cash that passes the same access, date-lock and
            // active checks. The counter rate must be positive, and exactly 1 when the counter
            // cash is in currency 1 or less.
            if (input.CounterCashId == input.CashId) throw new ArgumentException("Aynı kasaya virman yapılamaz.");
            Dictionary<string, object?> counter = await this.Cash(input.CounterCashId, ct);
            await this.GuardDate(counter, input.Date, ct);
            if (!B(counter, "Aktif")) throw new CardRuleException("Karşı kasa pasif.");
            if (input.CounterRate <= 0 || (I(counter, "DovizTuru") <= 1 && input.CounterRate != 1)) throw new ArgumentException("Karşı kasa kurunu kontrol edin.");
        }
        if (input.Type == 80 && input.AccountingId > 0)
        {
            Dictionary<string, object?> account = (await this.Rows("SELECT Kod FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.AccountingId), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ArgumentException("Muhasebe hesabı bulunamadı.");
            // Only leaf accounts are accepted: the code is refused when another code starts with
            // it and is followed by one of the listed separators. Example: with 100.01 present,
            // 100 is refused. A code 1000 does not count, because its next character is 0, and the
            // account itself does not count, because it has no next character.
            if ((await this.Rows("SELECT TOP(1) Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND LEFT(Kod,LEN(@code))=@code AND SUBSTRING(Kod,LEN(@code)+1,1) IN('.',',','-',' ','(',')','*','_')", ct, ("@company", this.context.Company), ("@code", account["Kod"]))).Count > 0) throw new ArgumentException("Muhasebe alt hesabı seçin.");
        }
    }
    internal async Task<int> CreateFinanceEntry(CashDocumentSave input, SqlTransaction parent, CancellationToken ct)
    {
        // Accepts only a new voucher, and only while no transaction is active.
        if (this.transaction != null || input.Id != 0) throw new InvalidOperationException("Yeni finans fişi bekleniyor.");
        // Joins the caller's transaction, so Save does not commit; the caller commits or rolls
        // back.
        this.transaction = parent;
        try
        {
            Dictionary<string, object?> cash = await this.Cash(input.CashId, ct);
            // The version is taken from the cash card just read, which is what Save compares for a
            // new voucher, so the check compares the card with itself. Before commit, the callback
            // sets BelgeNo of the new voucher's customer ledger rows to input.DocumentNumber,
            // replacing the number WriteCustomer stored there. The cash limit check and its log
            // are skipped.
            return await this.Save(input with { Version = Version(cash) }, ct, async (_, id, token) =>
                await this.Execute("UPDATE dbo.CariHareketleri SET BelgeNo=@document WHERE HareketModul=4 AND HareketBelgeId=@id AND SirketKodu=@company", token, ("@document", input.DocumentNumber), ("@id", id), ("@company", this.context.Company)), checkCashLimit: false);
        }
        finally { this.transaction = null; }
    }
    /// <summary>
    /// Dekont lines with KalemTuru 1 for the voucher's DekontId and cash, locked.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> DekontRows(Dictionary<string, object?> row, CancellationToken ct) =>
        this.Rows("SELECT * FROM dbo.DekontHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DekontId=@dekont AND KasaId=@cash AND KalemTuru=1 AND SirketKodu=@company ORDER BY Id", ct, ("@dekont", I(row, "DekontId")), ("@cash", I(row, "KasaId")), ("@company", this.context.Company));
    /// <summary>
    /// With add, FxMarker is appended once: blank text becomes the marker alone, otherwise the
    /// marker follows a space. Without add, the marker is removed, one level of double spaces is
    /// collapsed and the result is trimmed. Example: Fee becomes Fee plus a space and the marker,
    /// and removing the marker gives Fee again.
    /// </summary>
    private static string Marker(string text, bool add) => add ? (text.Contains(FxMarker, StringComparison.OrdinalIgnoreCase) ? text : (string.IsNullOrWhiteSpace(text) ? FxMarker : text.TrimEnd() + " " + FxMarker)) : text.Replace(FxMarker, "").Replace("  ", " ").Trim();
    private async Task FxCommand(CashRecordCommand input, Dictionary<string, object?> card, CancellationToken ct)
    {
        // Admins only. The voucher must still match the version the user opened, and its stored
        // date must not be locked.
        if (!this.context.Admin) throw new ErpAccessDeniedException();
        Dictionary<string, object?> root = await this.Document(input.CashId, input.Id, ct);
        if (Version(await this.Graph(input.CashId, input.Id, ct)) != input.Version) throw new CardRuleException("Fiş/dekont değişti. Yeniden açın.");
        await this.GuardDate(card, Convert.ToDateTime(root["Tarih"]), ct);
        if (B(root, "Muhasebelesti") || I(root, "MuhasebeFisId") > 0) throw new CardRuleException("Önce muhasebe fişini kaldırın.");
        if (I(root, "DekontId") <= 0) throw new ArgumentException("Yalnız dekont bağlantılı kasa hareketi dönüştürülebilir.");
        List<Dictionary<string, object?>> lines = await this.DekontRows(root, ct);
        // A single dekont line is used as it is. Otherwise exactly one line must have an absolute
        // Tutar within 0.01 of the voucher's absolute Toplam.
        List<Dictionary<string, object?>> matches = lines.Count == 1 ? lines : lines.Where(r => Math.Abs(Math.Abs(N(r, "Tutar")) - Math.Abs(N(root, "Toplam"))) < 0.01m).ToList();
        if (matches.Count != 1) throw new CardRuleException("Orijinal dekont satırı tekil belirlenemedi. İşlem uygulanmadı.");
        Dictionary<string, object?> line = matches[0];
        bool convert = input.Action == "fx-convert";
        decimal debit, credit, total, fx, rate;
        int currency;
        if (convert)
        {
            // Converting needs a type 38 voucher that is not yet marked as converted.
            if (I(root, "Turu") != 38 || B(root, "KurFarkinaDonustu")) throw new ArgumentException("Yalnız dönüşmemiş dekont fişi dönüştürülebilir.");
            total = Math.Abs(N(root, "Toplam"));
            // When Toplam is 0, the total is rebuilt from Borc minus Alacak, multiplied by
            // DovizKuru for foreign vouchers, with a rate of 0 counting as 1.
            if (total == 0) total = (Math.Abs(N(root, "Borc") - N(root, "Alacak"))) * (I(root, "DovizTuru") > 1 ? (N(root, "DovizKuru") > 0 ? N(root, "DovizKuru") : 1) : 1);
            // The sign follows Borc minus Alacak, and the value is rounded to 2 places away from
            // zero. Example: Borc 0, Alacak 50, Toplam 0, DovizTuru 2 and DovizKuru 30 give 50 ×
            // 30 = 1500, which becomes -1500.
            total = decimal.Round((N(root, "Borc") - N(root, "Alacak")) >= 0 ? total : -total, 2, MidpointRounding.AwayFromZero);
            // Debit and credit are kept only when both the cash card and the voucher are in
            // currency 1 or below; otherwise they become 0. The foreign amount becomes 0 and the
            // rate 1, while the currency is kept.
            bool localized = I(card, "DovizTuru") > 1 || I(root, "DovizTuru") > 1;
            debit = localized ? 0 : N(root, "Borc");
            credit = localized ? 0 : N(root, "Alacak");
            fx = 0; rate = 1; currency = I(root, "DovizTuru");
        }
        else
        {
            // Reverting accepts a voucher marked as converted or of type 85. It copies amounts,
            // rate and currency back from the dekont line.
            if (!B(root, "KurFarkinaDonustu") && I(root, "Turu") != 85) throw new ArgumentException("Fiş kur farkına dönüştürülmemiş.");
            debit = N(line, "Borc"); credit = N(line, "Alacak"); total = N(line, "Tutar"); fx = N(line, "DovizTutar"); rate = N(line, "DovizKuru"); currency = I(line, "DovizTuru");
        }
        // Both directions set Turu to 38. The WHERE pins the voucher to its cash, dekont and
        // company, and the extra description gains or loses FxMarker.
        await this.Execute("UPDATE dbo.KasaFisleri SET Borc=@debit,Alacak=@credit,Toplam=@total,DovizToplami=@fx,DovizKuru=@rate,DovizTuru=@currency,Turu=38,KurFarkinaDonustu=@converted,EkAciklama=@text,DuzeltmeZamani=@now,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name WHERE ID=@id AND KasaId=@cash AND DekontId=@dekont AND SirketKodu=@company", ct, ("@debit", debit), ("@credit", credit), ("@total", total), ("@fx", fx), ("@rate", rate), ("@currency", currency), ("@converted", convert), ("@text", Marker(S(root, "EkAciklama"), convert)), ("@now", DateTime.Now), ("@user", this.context.UserId), ("@name", this.context.UserName + " · Web App"), ("@id", input.Id), ("@cash", input.CashId), ("@dekont", I(root, "DekontId")), ("@company", this.context.Company));
        // The dekont line gets the same flag and the same marker change.
        await this.Execute("UPDATE dbo.DekontHareketleri SET KurFarkinaDonustu=@converted,Aciklama=@text WHERE Id=@line AND DekontId=@dekont AND KasaId=@cash AND SirketKodu=@company", ct, ("@converted", convert), ("@text", Marker(S(line, "Aciklama"), convert)), ("@line", I(line, "Id")), ("@dekont", I(root, "DekontId")), ("@cash", input.CashId), ("@company", this.context.Company));
    }
    /// <summary>
    /// Total used for the cash limit: Item4 of CashReceiptRules for source receipts, otherwise
    /// Item4 of CashDocumentRules. This is the same calculation Save uses.
    /// </summary>
    private decimal LimitAmount(CashDocumentSave input, int currency) => SourceReceipt(input) ? CashReceiptRules.Calculate(input.Amount, input.Rate, currency).Item4 : CashDocumentRules.Calculate(input.Type, input.Amount, input.Debit, input.Credit, input.Rate).Item4;
    /// <summary>
    /// Invariant format with up to 28 decimals and no trailing zeros, so 1500.50 and 1500.5 both
    /// give 1500.5 whatever the culture or decimal scale.
    /// </summary>
    private static string ExactLimit(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
    /// <summary>
    /// Approval key for a cash limit warning: a hash of the scope, the limit, the total and the
    /// fields that define the voucher. The client must send it back as CashLimitApproval. Changing
    /// the amount, date, customer or any other listed field produces a new key, so an earlier
    /// approval no longer matches.
    /// </summary>
    private string LimitKey(CashDocumentSave input, decimal total) => Version(new
    {
        this.context.Scope,
        CashLimit = ExactLimit(this.context.CashLimit),
        Total = ExactLimit(total),
        input.Id, input.CashId, input.Type, input.Version, input.Number,
        input.CustomerId, input.CurrencyId, Amount = ExactLimit(input.Amount),
        Rate = ExactLimit(input.Rate), input.Hidden, input.Date, input.Department
    });
    /// <summary>
    /// Warning payload carrying the key and the input. Amounts are formatted in tr-TR with two
    /// decimals, and a null Hidden gets a different label than true or false.
    /// </summary>
    private object LimitWarning(CashDocumentSave input, decimal total)
    {
        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");
        return new
        {
            kind = "cash-limit", key = this.LimitKey(input, total),
            input,
            message = (input.Type == 1 ? "Nakit tahsilat" : "Nakit ödeme") + " tutarı şirket nakit limitini aşıyor."
                + "\nBelge durumu: " + (!input.Hidden.HasValue ? "Ortak" : "Normal")
                + "\nFiş No: " + input.Number
                + "\nTutar: " + total.ToString("N2", culture) + " TL"
                + "\nLimit: " + this.context.CashLimit.ToString("N2", culture) + " TL"
                + "\n\nKayıt yine de yapılsın mı?"
        };
    }
    private void RequireLimit(CashDocumentSave input, decimal total)
    {
        // Blocks the save only when the limit is exceeded and no matching approval key was sent.
        // The exception carries a single warning.
        if (CashLimitRules.Exceeded(input.Type, input.Hidden, total, this.context.CashLimit)
            && input.CashLimitApproval != this.LimitKey(input, total))
            throw new CashLimitConfirmationException([this.LimitWarning(input, total)]);
    }
    private async Task LogLimit(CashDocumentSave input, decimal total, int id, bool continued, CancellationToken ct)
    {
        // Only exceeded limits are logged.
        if (!CashLimitRules.Exceeded(input.Type, input.Hidden, total, this.context.CashLimit)) return;
        // Single throws unless exactly one customer row matches CustomerId.
        Dictionary<string, object?> customer = (await this.Rows("SELECT Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", this.context.Company))).Single();
        // continued records whether the user went on with the save (from Save) or gave up (from
        // CheckLimits with cancel).
        await ErpBusinessLog.Write(this.connection, this.transaction, this.timeout, this.context.Company, this.context.UserId, this.context.UserName, 4, 1, id,
            "Nakit limiti aşıldı. " + (input.Type == 1 ? "Nakit tahsilat" : "Nakit ödeme") + " (" + (!input.Hidden.HasValue ? "Ortak" : "Normal") + ")",
            input.Id == 0, ct, false, null, ErpBusinessLog.Fields(("Fiş No", input.Number), ("Cari", customer["Adi"]), ("Tutar TL", total), ("Limit TL", this.context.CashLimit), ("Karar", continued ? "Kullanıcı devam etti." : "Kullanıcı vazgeçti.")), null);
    }
    internal async Task CheckLimits(IReadOnlyList<CashDocumentSave>? inputs, bool cancel, CancellationToken ct)
    {
        // Pre-check run before saving. It accepts 1 to 200 inputs and does nothing when no limit
        // is set or no input is a non-hidden type 1 or 2.
        if (inputs == null || inputs.Count < 1 || inputs.Count > 200) throw new ArgumentException("Fiş listesi geçersiz.");
        if (this.context.CashLimit <= 0 || !inputs.Any(input => input.Type is 1 or 2 && input.Hidden != true)) return;
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            List<object> warnings = [];
            foreach (CashDocumentSave input in inputs)
            {
                // Only non-hidden type 1 and 2 inputs are checked. Each goes through the same
                // scope, version, guard and reference checks as Save, so a warning describes a
                // voucher that could actually be saved.
                if (input.Type is not (1 or 2) || input.Hidden == true || this.context.CashLimit <= 0) continue;
                if (input.Scope != this.context.Scope) throw new ErpAccessDeniedException();
                Dictionary<string, object?> card = await this.Cash(input.CashId, ct);
                Dictionary<string, object?>? old = input.Id > 0 ? await this.Document(input.CashId, input.Id, ct) : null;
                if (input.Version != Version(old == null ? card : await this.Graph(input.CashId, input.Id, ct))) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
                if (old != null) await this.GuardExisting(old, ct);
                await this.ValidateReferences(input, card, ct, old == null ? 0 : I(old, "CariId"));
                decimal total = this.LimitAmount(input, input.CurrencyId > 0 ? input.CurrencyId : Math.Max(1, I(card, "DovizTuru")));
                if (!CashLimitRules.Exceeded(input.Type, input.Hidden, total, this.context.CashLimit)) continue;
                // With cancel, the user declined: the key must match the current warning, and the
                // refusal is logged. Without cancel, every exceeded input lacking a matching key
                // adds a warning.
                if (cancel)
                {
                    if (input.CashLimitApproval != this.LimitKey(input, total)) throw new ArgumentException("Nakit limiti kararı güncel değil.");
                    await this.LogLimit(input, total, input.Id, false, ct);
                }
                else if (input.CashLimitApproval != this.LimitKey(input, total)) warnings.Add(this.LimitWarning(input, total));
            }
            // All warnings are reported together, and nothing is committed in that case. The
            // commit matters only in cancel mode, where log rows were written.
            if (warnings.Count > 0) throw new CashLimitConfirmationException([.. warnings]);
            await tx.CommitAsync(ct);
        }
        finally { this.transaction = null; }
    }
    internal async Task<LinkedReceiptDelete> StationDeletePreview(int collection, int cashId, int id,
        SqlTransaction parent, CancellationToken ct)
    {
        // Must run on the caller's transaction and connection, while the store has no transaction
        // of its own active.
        if (this.transaction != null || parent.Connection != this.connection)
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde okunmalıdır.");
        // StationReceiptRelations.Cash runs on the parent transaction before the store joins it.
        await StationReceiptRelations.Cash(this.connection, parent, this.context.Company, collection, cashId,
            id, this.timeout, ct);
        this.transaction = parent;
        // Set before Document and GuardExisting so that the link from this station collection is
        // tolerated.
        this.deletingStationCollection = collection;
        try
        {
            Dictionary<string, object?> root = await this.Document(cashId, id, ct);
            // Hidden vouchers need admin or CanHidden.
            if (B(root, "GizliBelge") && !this.context.Admin && !this.context.CanHidden)
                throw new ErpAccessDeniedException();
            await this.GuardExisting(root, ct);
            // Returns the version that a later DeleteStationReceipt call must match.
            return new(id, cashId, this.context.Scope, Version(await this.Graph(cashId, id, ct)));
        }
        finally
        {
            // Both fields are cleared even on success, so a following call must set them again.
            this.transaction = null;
            this.deletingStationCollection = 0;
        }
    }

    internal async Task DeleteStationReceipt(int collection, CashRecordCommand input,
        SqlTransaction parent, CancellationToken ct)
    {
        if (this.transaction != null || parent.Connection != this.connection)
            throw new InvalidOperationException("Bağlı fiş aynı transaction içinde silinmelidir.");
        // The preview repeats every guard and clears deletingStationCollection in its finally, so
        // the field is set again before Delete runs.
        await this.StationDeletePreview(collection, input.CashId, input.Id, parent, ct);
        this.deletingStationCollection = collection;
        // Passing parent makes Delete reuse that transaction and skip its own commit;
        // input.Version must equal the preview's version.
        try { await this.Delete(input, false, ct, parent); }
        finally { this.deletingStationCollection = 0; }
    }

    internal async Task<LinkedReceiptResult> SaveLinkedCustomerReceipt(LinkedCashReceipt input, SqlTransaction parent, CancellationToken ct)
    {
        // Refuses to run while another operation holds the store's transaction.
        if (this.transaction != null) throw new InvalidOperationException("Bağlı kasa işlemi zaten sürüyor.");
        CustomerAccess access = new(this.context.Admin, this.context.Codes, this.context.Departments, this.context.HiddenCustomerTypes ?? []);
        // Demand receives the department, the hidden flag and whether the user may hold hidden
        // documents, and runs before the store joins parent.
        SourceReceiptReferences.Demand(this.connection, parent, access, input.Department, input.Hidden, this.context.Admin || this.context.CanHidden);
        this.transaction = parent;
        try
        {
            Dictionary<string, object?> drawer = await this.Cash(input.CashId, ct);
            // Only the card's own lock date is checked here, not the module locks that GuardDate
            // also applies.
            if (drawer["KilitTarihi"] is DateTime locked && input.Date.Date <= locked.Date) throw new CardRuleException("Kasa geçmişi bu tarih için kilitli.");
            Dictionary<string, object?> customer = await SourceReceiptReferences.Customer(this.connection, parent, this.context.Company, access, input.CustomerId, true, false, this.timeout, ct);
            // Payment makes a type 2 voucher, otherwise type 1.
            int type = input.Payment ? 2 : 1;
            string number = await SourceReceiptReferences.Number(this.connection, parent, new ErpNumberScope(this.context.Company, this.context.UserId, input.Department, 4, type), input.Number, "KasaFisleri", "ID", this.timeout, ct, false);
            DateTime now = DateTime.Now;
            string actor = this.context.UserName + " · Web App";
            LinkedCashAmounts amounts = LinkedReceiptAmounts.Cash(input.Payment, input.CurrencyId, input.ForeignAmount, input.Rate);
            // The customer name is cut to 25 characters and written into Aciklama inside
            // parentheses with surrounding spaces.
            string customerName = S(customer, "Adi"); if (customerName.Length > 25) customerName = customerName[..25];
            Dictionary<string, object?> head = new()
            {
                ["EklemeZamani"] = now, ["EkleyenKullaniciAdiSoyadi"] = actor, ["EkleyenKullaniciId"] = this.context.UserId,
                ["GizliBelge"] = input.Hidden, ["ProjeId"] = input.ProjectId, ["IslemFisiMuhasebeHesapId"] = 0,
                ["EkAciklama"] = input.Description, ["KasaId"] = input.CashId, ["BelgeNo"] = input.DocumentNumber,
                ["DovizTuru"] = input.CurrencyId, ["BolumKodu"] = input.Department, ["VadeTarihi"] = input.DueDate,
                ["Turu"] = (short)type, ["Borc"] = amounts.Debit, ["Alacak"] = amounts.Credit, ["Toplam"] = input.Amount,
                ["DovizToplami"] = input.ForeignAmount, ["DovizKuru"] = input.Rate, ["Durumu"] = (short)0, ["No"] = number,
                ["Ozelkod"] = "", ["SirketKodu"] = this.context.Company, ["Tarih"] = input.Date, ["CariId"] = input.CustomerId,
                ["BankaHesapId"] = 0, ["Aciklama"] = " ( " + customerName + " )", ["KrediKartId"] = 0, ["CekSenId"] = 0
            };
            // PlasiyerId is added only for a positive salesperson id and is omitted otherwise.
            if (input.SalespersonId > 0) head["PlasiyerId"] = input.SalespersonId;
            int id = await SqlRecordWriter.WriteSourceReceipt(this.connection, parent, "KasaFisleri", "ID", 0, head, this.timeout, ct);
            // Customer ledger row, linked back through HareketBelgeId and module 4. It uses the
            // same coding as WriteCustomer: payments get Turu 10 and direction -1, collections
            // Turu 1 and direction 1. AcikTutar starts at debit plus credit, so the row is fully
            // open, as RemoveLedgers later requires.
            Dictionary<string, object?> ledger = new()
            {
                ["Aciklama"] = CashRules.TypeName(type) + " " + input.Description,
                ["BolumKodu"] = input.Department, ["CariId"] = input.CustomerId, ["HareketBelgeId"] = id, ["HareketModul"] = 4,
                ["SirketKodu"] = this.context.Company, ["ProjeId"] = input.ProjectId, ["No"] = number, ["KayitTarihi"] = now,
                ["Tarih"] = input.Date, ["Vade"] = input.DueDate, ["PlasiyerId"] = input.SalespersonId > 0 ? input.SalespersonId : null,
                ["BelgeOzelKodu"] = "", ["BelgeNo"] = input.DocumentNumber, ["AmbarId"] = -1, ["GizliBelge"] = input.Hidden,
                ["Turu"] = (short)(input.Payment ? 10 : 1), ["GirisCikisKodu"] = (short)(input.Payment ? -1 : 1),
                ["Alacak"] = amounts.CustomerCredit, ["Borc"] = amounts.CustomerDebit, ["Tutar"] = amounts.CustomerTotal,
                ["DovizTuru"] = (short)input.CurrencyId, ["DovizTutar"] = input.ForeignAmount, ["AcikTutar"] = amounts.CustomerDebit + amounts.CustomerCredit,
                ["KaydedenKullanici"] = actor
            };
            // DovizKuru is written only when the amounts carry a customer rate.
            if (amounts.CustomerRate.HasValue) ledger["DovizKuru"] = amounts.CustomerRate.Value;
            int movement = await SqlRecordWriter.WriteSourceReceipt(this.connection, parent, "CariHareketleri", "ID", 0, ledger, this.timeout, ct);
            await ErpBusinessLog.Write(this.connection, parent, this.timeout, this.context.Company, this.context.UserId, this.context.UserName,
                4, type, id, "Bağlı kasa fişi · " + CashRules.TypeName(type), true, ct, false, null, null, null);
            // Nothing is committed here; the caller owns parent.
            return new(id, number, movement);
        }
        finally { this.transaction = null; }
    }

    private async Task GuardExternalLinks(Dictionary<string, object?> root, CancellationToken ct)
    {
        // At run time, finds every dbo table with one of the link column names and records whether
        // that table has a SirketKodu column.
        List<Dictionary<string, object?>> links = await this.Rows("SELECT t.name tab,c.name col,CASE WHEN EXISTS(SELECT 1 FROM sys.columns sc WHERE sc.object_id=t.object_id AND sc.name='SirketKodu') THEN 1 ELSE 0 END scoped FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name='dbo' AND c.name IN('KasaFisId','KasaHareketId','OdemeKasaId','TaksitOdemeKasaFisId','OdemeKasaHareketId')", ct);
        foreach (Dictionary<string, object?> link in links)
        {
            string table = S(link, "tab"), column = S(link, "col");
            // During a station deletion, the collection being deleted may point at the voucher; a
            // row of any other collection pointing at it still blocks.
            if (table == "IstasyonVardiyaGelirleri" && column == "KasaFisId" && this.deletingStationCollection > 0)
            {
                List<Dictionary<string, object?>> otherLink = await this.Rows(
                    "SELECT TOP(1) Id FROM dbo.IstasyonVardiyaGelirleri WITH(HOLDLOCK) WHERE KasaFisId=@id AND Id<>@collection",
                    ct, ("@id", I(root, "ID")), ("@collection", this.deletingStationCollection));
                if (otherLink.Count > 0) throw new CardRuleException("Kasa fişine başka vardiya tahsilatı/ödemesi bağlı.");
                continue;
            }
            // ownLink marks references this store writes itself: the type 91 pair in KasaFisleri,
            // cheque movements for cheque types, partial note collections for type 34, and card
            // installments for type 72.
            bool cardPair = table == "KasaFisleri" && column == "KasaFisId" && I(root, "Turu") == 91;
            bool assetMovement = table == "CekSenetHareketleri";
            if (assetMovement) assetMovement = I(root, "Turu") is 30 or 31 or 32 or 34 or 35;
            bool ownLink = cardPair || assetMovement ||
                (table == "ParcaliSenetTahsilati" && I(root, "Turu") == 34) ||
                (table == "KrediKartHarcamaDetay" && column == "OdemeKasaId" && I(root, "Turu") == 72);
            if (table == "KrediKartHarcamaDetay" && ownLink)
            {
                // Own card installments must all belong to the voucher's card in this company. An
                // installment with a missing card, another company or another card blocks.
                List<Dictionary<string, object?>> invalid = await this.Rows("SELECT TOP(1) d.ID FROM dbo.KrediKartHarcamaDetay d WITH(HOLDLOCK) LEFT JOIN dbo.KrediKartlari k WITH(HOLDLOCK) ON k.Id=d.KrediKartId WHERE d.OdemeKasaId=@id AND (k.SirketKodu IS NULL OR k.SirketKodu<>@company OR k.Id<>@card)", ct, ("@id", I(root, "ID")), ("@company", this.context.Company), ("@card", I(root, "KrediKartId")));
                if (invalid.Count > 0) throw new CardRuleException("Kart ödeme bağlantısı farklı şirket/karta ait.");
                continue;
            }
            // For own links, only rows of other companies, or rows with a null company, count;
            // this needs a SirketKodu column, so an own link in an unscoped table is refused
            // outright. For every other table, any row pointing at the voucher blocks. Example: a
            // non-91 voucher referenced by another KasaFisleri row through KasaFisId is blocked.
            string scoped = ownLink && I(link, "scoped") == 1 ? " AND (SirketKodu IS NULL OR SirketKodu<>@company)" : "";
            if (ownLink && I(link, "scoped") == 0) throw new CardRuleException("Bağlı mali tablo şirket kapsamında doğrulanamıyor: " + table);
            // Table and column names come from sys metadata and are bracket-quoted by SqlNames;
            // only the id and the company are passed as parameters.
            string sql = "SELECT TOP(1) 1 used FROM dbo." + SqlNames(table) + " WITH(HOLDLOCK) WHERE " + SqlNames(column) + "=@id" + scoped;
            List<Dictionary<string, object?>> rows = await this.Rows(sql, ct, ("@id", I(root, "ID")), ("@company", this.context.Company));
            if (rows.Count > 0) throw new CardRuleException("Fişe dış kayıt bağlı: " + table + ". Kaynak ilişkisini kaldırmadan işlem yapılamaz.");
        }
    }
    /// <summary>
    /// Bracket-quotes an identifier and doubles any closing bracket, so a]b becomes [a]]b].
    /// </summary>
    internal static string SqlNames(string value) => "[" + value.Replace("]", "]]") + "]";
    /// <summary>
    /// Same quoting as SqlNames; DemandNoCashLinks uses this one.
    /// </summary>
    internal static string SqlQuote(string s) => "[" + s.Replace("]", "]]") + "]";

    private async Task DemandNoCashLinks(int id, CancellationToken ct)
    {
        // Searches every dbo table except KasaKartlari that has a KasaId, OnTanimliKasaId or
        // VarsayilanKasaId column. With no company filter, any row in any company holding the cash
        // id blocks the deletion.
        foreach (Dictionary<string, object?> link in await this.Rows("SELECT t.name tab,c.name col FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name='dbo' AND c.name IN('KasaId','OnTanimliKasaId','VarsayilanKasaId') AND t.name<>'KasaKartlari'", ct))
        {
            if ((await this.Rows("SELECT TOP(1) 1 used FROM dbo." + SqlQuote(S(link, "tab")) + " WITH(HOLDLOCK) WHERE " + SqlQuote(S(link, "col")) + "=@id", ct, ("@id", id))).Count > 0)
                throw new CardRuleException("Kasa bağlantılı kayıt içeriyor: " + S(link, "tab") + ". Kasa silinmedi.");
        }
    }
    private async Task<Dictionary<string, object?>> LinkedCounter(Dictionary<string, object?> row, CancellationToken ct)
    {
        // Finds the paired voucher's cash so that Document can load the pair with its own access
        // checks.
        Dictionary<string, object?> pair = (await this.Rows("SELECT KasaId FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", I(row, "KasaFisId")), ("@company", this.context.Company))).SingleOrDefault() ?? throw new CardRuleException("Virman karşı fişi bulunamadı.");
        Dictionary<string, object?> counter = await this.Document(I(pair, "KasaId"), I(row, "KasaFisId"), ct);
        // The pair must also be type 91 and point back at this voucher.
        if (I(counter, "Turu") != 91 || I(counter, "KasaFisId") != I(row, "ID")) throw new CardRuleException("Virman çiftinin ilişkisi değişmiş.");
        return counter;
    }
    internal async Task<object> DeletePreview(int cashId, int id, bool card, CancellationToken ct)
    {
        // Checks the source before reading.
        this.verifySource();
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            Dictionary<string, object?> root = await this.Cash(cashId, ct);
            if (card)
            {
                // A cash card can be deleted only when Aktif is exactly false; a null Aktif counts
                // as active.
                if (root["Aktif"] is not false) throw new CardRuleException("Aktif kasa silinemez; önce pasif yapın.");
                await this.DemandNoCashLinks(cashId, ct);
                // For a card deletion, the version is the hash of the card row.
                await tx.CommitAsync(ct); return new { id = cashId, cashId, version = Version(root), scope = this.context.Scope, label = S(root, "Adi") };
            }
            Dictionary<string, object?> row = await this.Document(cashId, id, ct);
            await this.GuardExisting(row, ct);
            // A type 91 voucher can be deleted only if its pair passes the same guards.
            if (I(row, "Turu") == 91) await this.GuardExisting(await this.LinkedCounter(row, ct), ct);
            string version = Version(await this.Graph(cashId, id, ct));
            await tx.CommitAsync(ct);
            return new { id, cashId, version, scope = this.context.Scope, label = S(row, "No") };
        }
        finally { this.transaction = null; }
    }
    internal async Task Delete(CashRecordCommand input, bool card, CancellationToken ct, SqlTransaction? external = null)
    {
        // The scope from Open must still equal the current one.
        if (input.Scope != this.context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");
        this.verifySource();
        // A transaction is created only when no external one is given, and only that owned
        // transaction is committed and disposed here.
        SqlTransaction? owned = external == null ? (SqlTransaction)await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        SqlTransaction tx = external ?? owned!;
        try
        {
            this.transaction = tx;
            Dictionary<string, object?> cash = await this.Cash(input.CashId, ct);
            string details;
            if (card)
            {
                // Card deletion compares against the card row hash from DeletePreview.
                if (Version(cash) != input.Version) throw new CardRuleException("Kasa değişti. Silme işlemini yeniden başlatın.");
                if (cash["Aktif"] is not false) throw new CardRuleException("Aktif kasa silinemez.");
                await this.DemandNoCashLinks(input.CashId, ct);
                details = ErpBusinessLog.Card(cash["KasaKodu"], cash["Adi"], null);
                // The DELETE repeats Aktif=0, and exactly one row must be removed.
                int removedCash = await this.Execute("DELETE dbo.KasaKartlari WHERE ID=@id AND SirketKodu=@company AND Aktif=0", ct, ("@id", input.CashId), ("@company", this.context.Company));
                if (removedCash != 1) throw new CardRuleException("Kasa silinemedi.");
            }
            else
            {
                Dictionary<string, object?> row = await this.Document(input.CashId, input.Id, ct);
                // Voucher deletion compares against the Graph hash from DeletePreview.
                if (Version(await this.Graph(input.CashId, input.Id, ct)) != input.Version) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Silmeyi yeniden başlatın.");
                await this.GuardExisting(row, ct);
                // Types outside CashDocumentRules.Types belong to other modules and are refused
                // here.
                if (!CashDocumentRules.Types.Contains(I(row, "Turu"))) throw new CardRuleException("Bu fiş kaynak modülünden silinmelidir.");
                // Log details are built before anything is removed, while the row and its
                // references still exist.
                details = await this.DeletedVoucherDetails(row, cash, ct);
                // Side records are undone before the header is deleted: first the ledgers, then
                // the cheque state, then the card installments. Each step refuses when its records
                // have changed.
                await this.RemoveLedgers(row, ct);
                await this.UndoCheque(row, ct);
                await this.UndoCardPayments(row, ct);
                if (I(row, "Turu") == 91)
                {
                    // For type 91, the pair is guarded, its ledgers are removed and it is deleted
                    // first, restricted to a row that points back at this voucher.
                    Dictionary<string, object?> counter = await this.LinkedCounter(row, ct);
                    await this.GuardExisting(counter, ct);
                    Dictionary<string, object?> counterCash = await this.Cash(I(counter, "KasaId"), ct);
                    details += " · " + ErpBusinessLog.Fields(("Karşı Kasa", ErpBusinessLog.RecordName(counterCash["KasaKodu"], counterCash["Adi"])), ("Karşı Fiş No", counter["No"]));
                    await this.RemoveLedgers(counter, ct);
                    await this.Execute("DELETE dbo.KasaFisleri WHERE ID=@counter AND KasaFisId=@id AND SirketKodu=@company", ct, ("@counter", I(counter, "ID")), ("@id", input.Id), ("@company", this.context.Company));
                }
                // Exactly one header row must be deleted; otherwise the exception aborts the whole
                // operation.
                int changed = await this.Execute("DELETE dbo.KasaFisleri WHERE ID=@id AND KasaId=@cash AND SirketKodu=@company", ct, ("@id", input.Id), ("@cash", input.CashId), ("@company", this.context.Company));
                if (changed != 1) throw new CardRuleException("Fiş silinemedi.");
            }
            await ErpBusinessLog.Write(this.connection, tx, this.timeout, this.context.Company, this.context.UserId, this.context.UserName,
                4, !card ? 1 : 0, card ? input.CashId : input.Id, card ? "Kasa kartı sildi" : "Kasa fişi sildi", false, ct, true, null, details, null);
            this.verifySource();
            if (owned != null) await tx.CommitAsync(ct);
        }
        finally { this.transaction = null; if (owned != null) await owned.DisposeAsync(); }
    }
    private async Task<string> DeletedVoucherDetails(Dictionary<string, object?> row, Dictionary<string, object?> cash, CancellationToken ct)
    {
        // Uses the CustomerCode and CustomerName keys that Document added to the row.
        string? customer = ErpBusinessLog.RecordName(row.GetValueOrDefault("CustomerCode"), row.GetValueOrDefault("CustomerName"));
        // For non-admins, the customer name is dropped from the log when the customer is missing,
        // of a hidden type, or in a department the user may not see. An empty department does not
        // hide it.
        if (customer != null && !this.context.Admin)
        {
            Dictionary<string, object?>? customerCard = (await this.Rows("SELECT Turu,BolumKodu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", I(row, "CariId")), ("@company", this.context.Company))).SingleOrDefault();
            if (customerCard == null || this.context.HiddenCustomerTypes?.Contains((short)I(customerCard, "Turu")) == true
                    || S(customerCard, "BolumKodu").Length > 0 && !this.context.CanDepartment(customerCard["BolumKodu"])) customer = null;
        }
        // Bank account names are filtered by the same code and department checks.
        string bank = await ErpBusinessLog.BankAccountNames(this.connection, this.transaction, this.timeout, this.context.Company, [I(row, "BankaHesapId")], this.context.CanCode, this.context.CanDepartment, ct);
        // The description is left out for hidden vouchers.
        return ErpBusinessLog.Document(row["Tarih"], row["No"], CashRules.TypeName(I(row, "Turu")),
            N(row, "Toplam"), customer, ErpBusinessLog.RecordName(cash["KasaKodu"], cash["Adi"]), bank,
            B(row, "GizliBelge") ? null : row.GetValueOrDefault("Aciklama"), "Tutar (TL)");
    }
    internal async Task Command(CashRecordCommand input, CancellationToken ct)
    {
        // Every command needs the current scope, checks the source, and runs in one serializable
        // transaction with the cash card locked.
        if (input.Scope != this.context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");
        this.verifySource();
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            Dictionary<string, object?> card = await this.Cash(input.CashId, ct);
            if (input.Action is ("lock-date") or ("unlock-date"))
            {
                // Locking needs admin or LockCash and the card version. lock-date also needs a
                // date that is not below the 1753 bound.
                if (!this.context.Admin && !this.context.LockCash) throw new ErpAccessDeniedException();
                if (Version(card) != input.Version) throw new CardRuleException("Kasa değişti. Yeniden açın.");
                if (input.Action == "lock-date" && (input.Date is not { } lockDate || lockDate < new DateTime(1753, 1, 1))) throw new ArgumentException("Geçerli kilit tarihi girin.");
                // Only the date part is stored; unlock-date writes null to both KilitTarihi and
                // Kilitleyen.
                await this.Execute("UPDATE dbo.KasaKartlari SET KilitTarihi=@date,Kilitleyen=@name WHERE ID=@cash AND SirketKodu=@company", ct, ("@date", input.Action == "lock-date" ? input.Date?.Date : null), ("@name", input.Action == "lock-date" ? this.context.UserName + " · Web App" : null), ("@cash", input.CashId), ("@company", this.context.Company));
            }
            else if (input.Action is ("approve") or ("unapprove"))
            {
                // Approval is admin-only and checked against the voucher version and the date
                // locks; unapprove clears the approval date and the approver.
                if (!this.context.Admin) throw new ErpAccessDeniedException();
                Dictionary<string, object?> row = await this.Document(input.CashId, input.Id, ct);
                if (Version(await this.Graph(input.CashId, input.Id, ct)) != input.Version) throw new CardRuleException("Fiş değişti. Yeniden açın.");
                await this.GuardDate(card, Convert.ToDateTime(row["Tarih"]), ct);
                bool approve = input.Action == "approve";
                await this.Execute("UPDATE dbo.KasaFisleri SET Onaylandi=@approved,OnayTarihi=@date,Onaylayan=@name WHERE ID=@id AND KasaId=@cash AND SirketKodu=@company", ct, ("@approved", approve), ("@date", approve ? DateTime.Now : null), ("@name", approve ? this.context.UserName + " · Web App" : null), ("@id", input.Id), ("@cash", input.CashId), ("@company", this.context.Company));
            }
            else if (input.Action == "mark-accounting")
            {
                Dictionary<string, object?> row = await this.Document(input.CashId, input.Id, ct);
                if (Version(await this.Graph(input.CashId, input.Id, ct)) != input.Version) throw new CardRuleException("Fiş değişti. Yeniden açın.");
                await this.GuardDate(card, Convert.ToDateTime(row["Tarih"]), ct);
                // Type 90 vouchers and vouchers with a MuhasebeFisId cannot be toggled.
                if (I(row, "Turu") == 90) throw new CardRuleException("Devir / açılış kayıtları muhasebeleştirilemez.");
                if (I(row, "MuhasebeFisId") > 0) throw new CardRuleException("Bağlı muhasebe fişi var. İlgili muhasebe fişini açın.");
                // A hidden voucher may lose the accounting mark but cannot gain it.
                if (!B(row, "Muhasebelesti") && B(row, "GizliBelge")) throw new CardRuleException("Gizli belgeye muhasebe işareti konamaz.");
                // Flips Muhasebelesti and clears MuhasebeFisId.
                await this.Execute("UPDATE dbo.KasaFisleri SET Muhasebelesti=@posted,MuhasebeFisId=0 WHERE ID=@id AND SirketKodu=@company", ct, ("@posted", !B(row, "Muhasebelesti")), ("@id", input.Id), ("@company", this.context.Company));
            }
            else if (input.Action is ("fx-convert") or ("fx-revert")) await this.FxCommand(input, card, ct);
            else throw new ArgumentException("Kasa komutu geçersiz.");
            // Logged with the voucher id, or with the cash id for card-level commands.
            await ErpBusinessLog.Write(this.connection, tx, this.timeout, this.context.Company, this.context.UserId, this.context.UserName,
                4, 1, input.Id > 0 ? input.Id : input.CashId, "Kasa · " + input.Action, false, ct, false, null, null, null);
            this.verifySource();
            await tx.CommitAsync(ct);
        }
        finally { this.transaction = null; }
    }
    internal async Task DemandClosingCustomer(int voucher, int customer, SqlTransaction parent, CancellationToken ct)
    {
        // Joins parent for the checks only and leaves committing to the caller.
        this.transaction = parent;
        try
        {
            // The voucher's cash is looked up first so that Document can run its cash and
            // department checks; a missing voucher is access denied.
            Dictionary<string, object?> pair = (await this.Rows("SELECT KasaId FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", voucher), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            Dictionary<string, object?> row = await this.Document(I(pair, "KasaId"), voucher, ct);
            // The voucher must belong to the given customer, and a hidden voucher needs CanHidden.
            if (I(row, "CariId") != customer || (B(row, "GizliBelge") && !this.context.CanHidden)) throw new ErpAccessDeniedException();
        }
        finally { this.transaction = null; }
    }
    internal async Task<FinancialSaveReceipt> SaveWithReceipt(CashDocumentSave input, CancellationToken ct)
    {
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The transaction is not put in the field here; SaveInTransaction does that for the
        // duration of the Save call.
        SqlTransaction tx = (SqlTransaction)started;
        try
        {
            int id = await this.SaveInTransaction(input, tx, ct);
            // The receipt is read in the same transaction before commit, so it reflects the rows
            // just saved.
            FinancialSaveReceipt receipt = await FinancialPostSaveReader.Cash(this.connection, tx, this.context, id, input.QuickEntry, this.timeout, ct);
            await tx.CommitAsync(ct);
            return receipt;
        }
        finally
        {
            // Disposing without a commit rolls back when either step throws.
            await tx.DisposeAsync();
        }
    }

    internal async Task<ReportDataTable> ReceiptData(int cashId, int movementId, int reportType, CancellationToken ct)
    {
        DbTransaction started = await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using SqlTransaction tx = (SqlTransaction)started;
        try
        {
            this.transaction = tx;
            // The ledger row must belong to the cash module; its HareketBelgeId is the voucher id.
            Dictionary<string, object?> movement = (await this.Rows("SELECT HareketBelgeId,CariId,Borc,Alacak FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND HareketModul=4 AND SirketKodu=@company", ct, ("@id", movementId), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            CashReceiptReference reference = await this.ReceiptReference(cashId, I(movement, "HareketBelgeId"), ct);
            // ReceiptReference returns report type 3 for type 1 and 4 for type 2, together with
            // the id of the voucher's single ledger row; both must match the request.
            if (reference.Type != reportType || reference.DocumentId != movementId) throw new ArgumentException("Kasa makbuz türü veya cari hareket bağlantısı uyuşmuyor.");
            // Report type 3 needs a positive Alacak, type 4 a positive Borc.
            if (N(movement, reportType == 3 ? "Alacak" : "Borc") <= 0) throw new ArgumentException("Seçilen makbuz için geçerli tahsilat veya ödeme bulunamadı.");
            Dictionary<string, object?> customer = (await this.Rows("SELECT Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", I(movement, "CariId")), ("@company", this.context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Non-admins cannot print for hidden customer types.
            if (!this.context.Admin && this.context.HiddenCustomerTypes?.Contains((short)I(customer, "Turu")) == true) throw new ErpAccessDeniedException();
            ReportDataTable result = await CustomerReceiptReader.Read(this.connection, tx, this.context.Company, movementId, this.timeout, ct);
            await tx.CommitAsync(ct);
            return result;
        }
        finally { this.transaction = null; }
    }

    internal async Task<CashReceiptReference> ReceiptReference(int cashId, int id, CancellationToken ct)
    {
        // Document supplies the cash and department checks.
        Dictionary<string, object?> row = await this.Document(cashId, id, ct);
        if (I(row, "Turu") is not (1 or 2)) throw new ArgumentException("Tahsilat/Tediye makbuzu için cari tahsilat veya ödeme fişi seçin.");
        List<Dictionary<string, object?>> ledger = await this.CustomerLedger(id, ct);
        // Exactly one customer ledger row, for the voucher's own customer, must exist.
        if (ledger.Count != 1 || I(ledger[0], "CariId") != I(row, "CariId")) throw new CardRuleException("Kasa fişinin cari hareket bağlantısı bulunamadı veya belirsiz.");
        // Example: a type 2 voucher yields module 4, report type 4, the ledger row id and a list
        // holding only cashId.
        return new(4, I(row, "Turu") == 1 ? 3 : 4, I(ledger[0], "ID"), [cashId]);
    }
    private async Task<decimal> StoredAmount(decimal value, string table, string field, CancellationToken ct)
    {
        // Reads the column's decimal scale from sys.columns and rounds the value to that scale,
        // capped at 28, away from zero. Example: scale 2 turns 10.005 into 10.01. A missing column
        // throws.
        List<Dictionary<string, object?>> columns = await this.Rows("SELECT scale FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@field", ct, ("@table", "dbo." + table), ("@field", field));
        if (columns.Count != 1) throw new CardRuleException("ERP hesaplama alanı bulunamadı.");
        return decimal.Round(value, Math.Min(28, I(columns[0], "scale")), MidpointRounding.AwayFromZero);
    }
    private async Task ValidateStorage(string table, Dictionary<string, object?> values, CancellationToken ct)
    {
        // Only these tables may be checked; the table name is passed to OBJECT_ID as a parameter.
        if (table is not ("KasaFisleri" or "CariHareketleri" or "BankaHareketleri" or "CekSenetHareketleri" or "ParcaliSenetTahsilati")) throw new ArgumentException("Kayıt tablosu geçersiz.");
        List<Dictionary<string, object?>> columns = await this.Rows("SELECT name,max_length,TYPE_NAME(system_type_id) type,scale FROM sys.columns WHERE object_id=OBJECT_ID(@table)", ct, ("@table", "dbo." + table));
        foreach (var pair in values)
        {
            // Every key must match a column name, ignoring case.
            Dictionary<string, object?> column = columns.SingleOrDefault(r => string.Equals(S(r, "name"), pair.Key, StringComparison.OrdinalIgnoreCase)) ?? throw new CardRuleException(table + "." + pair.Key + " alanı bulunamadı.");
            if (pair.Value is string text)
            {
                // Only string values are measured. SqlTextStorage.CharacterLimit turns the column
                // type and max_length into a character count, and a negative result skips the
                // check.
                int limit = SqlTextStorage.CharacterLimit(S(column, "type"), I(column, "max_length"));
                if (limit >= 0 && text.Length > limit) throw new ArgumentException(pair.Key + " alanı çok uzun.");
            }
        }
    }
    private async Task<int> WriteCash(CashDocumentSave input, int id, int currency, decimal debit, decimal credit, decimal fx, decimal total, CancellationToken ct)
    {
        // Keys are exactly the CashFields names, which the SQL below turns into @-parameters.
        Dictionary<string, object?> values = new()
        {
            ["Turu"] = (short)input.Type, ["Tarih"] = input.Date, ["VadeTarihi"] = input.DueDate,
            ["KasaId"] = input.CashId, ["No"] = ReceiptNumber(input), ["BolumKodu"] = input.Department,
            ["Borc"] = debit, ["Alacak"] = credit, ["Toplam"] = total, ["DovizToplami"] = fx,
            ["DovizKuru"] = input.Rate, ["DovizTuru"] = currency, ["CariId"] = input.CustomerId,
            ["BankaHesapId"] = input.BankId, ["KrediKartId"] = input.CreditCardId, ["CekSenId"] = input.ChequeId,
            ["ProjeId"] = input.ProjectId, ["PlasiyerId"] = input.SalespersonId,
            ["IslemFisiMuhasebeHesapId"] = input.AccountingId, ["Aciklama"] = input.Description,
            ["EkAciklama"] = input.ExtraDescription, ["GizliAciklama"] = input.PrivateDescription,
            ["Ozelkod"] = input.SpecialCode, ["BelgeNo"] = input.DocumentNumber, ["Durumu"] = input.Status,
            ["GizliBelge"] = input.Hidden
        };
        await this.ValidateStorage("KasaFisleri", values, ct);
        string[] fields = CashFields.Split(',');
        // The INSERT returns the new ID. The UPDATE is limited to the same ID, cash (@KasaId from
        // values) and company, leaves KasaFisId and the creation columns untouched, and its OUTPUT
        // yields nothing when no row matched.
        string sql = id == 0
            ? $"INSERT dbo.KasaFisleri({CashFields},SirketKodu,EklemeZamani,EkleyenKullaniciId,EkleyenKullaniciAdiSoyadi) OUTPUT INSERTED.ID VALUES({string.Join(',', fields.Select(k => "@" + k))},@company,@now,@user,@name)"
            : "UPDATE dbo.KasaFisleri SET " + string.Join(',', fields.Select(k => k + "=@" + k)) + ",DuzeltmeZamani=@now,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name OUTPUT INSERTED.ID WHERE ID=@id AND KasaId=@KasaId AND SirketKodu=@company";
        await using SqlCommand command = new(sql, this.connection, this.transaction) { CommandTimeout = this.timeout };
        foreach ((string key, object? value) in values) command.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
        command.Parameters.AddWithValue("@company", this.context.Company);
        command.Parameters.AddWithValue("@now", DateTime.Now);
        command.Parameters.AddWithValue("@user", this.context.UserId);
        command.Parameters.AddWithValue("@name", this.context.UserName + " · Web App");
        command.Parameters.AddWithValue("@id", id);
        object? result = await command.ExecuteScalarAsync(ct);
        // A null result therefore means the voucher no longer exists in this cash and company.
        if (result == null) throw new CardRuleException("Kasa fişi değişti veya kapsam dışında.");
        return Convert.ToInt32(result);
    }
    private async Task RemoveLedgers(Dictionary<string, object?> old, CancellationToken ct)
    {
        List<Dictionary<string, object?>> cash = await this.CustomerLedger(I(old, "ID"), ct);
        // A normal (Durumu 0) type 1 or 2 voucher must have exactly one customer ledger row; every
        // other voucher must have none.
        int expected = I(old, "Turu") is 1 or 2 && I(old, "Durumu") == 0 ? 1 : 0;
        // Each row must carry the voucher's customer and, when CariFisId is set, must be that very
        // row. For vouchers other than type 1, Tutar, DovizTutar and Borc must equal the header
        // totals unless StationLedgerMatches accepts the row.
        if (cash.Count != expected || cash.Any(r => I(r, "CariId") != I(old, "CariId") || (I(old, "CariFisId") > 0 && I(old, "CariFisId") != I(r, "ID"))
            || I(old, "Turu") != 1 && !this.StationLedgerMatches(old, r) && (N(r, "Tutar") != N(old, "Toplam") || N(r, "DovizTutar") != N(old, "DovizToplami") || N(r, "Borc") != N(old, "Toplam")))) throw new CardRuleException("Kasa fişinin cari ilişkileri beklenen yapıda değil.");
        foreach (Dictionary<string, object?> row in cash)
        {
            // Type 1 rows are compared with field-scale rounding through ReceiptLedgerMatches,
            // unless the station check accepts them.
            if (I(old, "Turu") == 1 && !this.StationLedgerMatches(old, row) &&
                !await this.ReceiptLedgerMatches(old, row, ct))
                throw new CardRuleException("Kasa fişinin cari tutar/döviz ilişkileri ERP alan hassasiyetiyle uyuşmuyor.");
            // The row must be unposted, unapproved and still fully open, with AcikTutar equal to
            // Tutar.
            if (B(row, "Muhasebelesti") || B(row, "Onaylandi") || N(row, "AcikTutar") != N(row, "Tutar")) throw new CardRuleException("Cari hareket kapanmış veya korunuyor.");
            // Any settlement row in CariOzelHesap or OdemeHareketleri that references the ledger
            // row blocks removal.
            bool settlement = (await this.Rows("SELECT TOP(1) ID FROM dbo.CariOzelHesap WITH(HOLDLOCK) WHERE CariHareketBorcId=@id OR CariHareketAlacakId=@id", ct, ("@id", I(row, "ID")))).Count > 0;
            if (!settlement) settlement = (await this.Rows("SELECT TOP(1) Id FROM dbo.OdemeHareketleri WITH(HOLDLOCK) WHERE CariHareketId=@id OR KarsiIslemCariHareketId=@id", ct, ("@id", I(row, "ID")))).Count > 0;
            if (settlement) throw new CardRuleException("Cari hareketin hesap kapatma/ödeme bağlantısı var.");
        }
        List<Dictionary<string, object?>> bank = await this.BankLedger(I(old, "ID"), ct);
        // A normal type 70, 71 or 72 voucher needs exactly one bank row that is not posted or
        // approved and has the same account, the same type (72 stored as 13) and the same amount.
        // For type 70 that amount sits on Alacak, otherwise on Borc.
        int expectedBank = I(old, "Turu") is 70 or 71 or 72 && I(old, "Durumu") == 0 ? 1 : 0;
        if (bank.Count != expectedBank || bank.Any(r => I(r, "BankaId") != I(old, "BankaHesapId") || I(r, "Turu") != (I(old, "Turu") == 72 ? 13 : I(old, "Turu")) || N(r, "Tutar") != N(old, "Toplam") || N(r, I(old, "Turu") == 70 ? "Alacak" : "Borc") != N(old, "Toplam") || B(r, "Muhasebelesti") || B(r, "Onaylandi"))) throw new CardRuleException("Bağlı banka hareketi değişmiş veya korunuyor.");
        // Rows are deleted only after every check has passed, and both DELETEs are narrowed to the
        // voucher's customer or bank.
        await this.Execute("DELETE dbo.CariHareketleri WHERE HareketModul=4 AND HareketBelgeId=@id AND CariId=@customer AND SirketKodu=@company", ct, ("@id", I(old, "ID")), ("@customer", I(old, "CariId")), ("@company", this.context.Company));
        await this.Execute("DELETE dbo.BankaHareketleri WHERE HareketModul=4 AND HareketBelgeId=@id AND BankaId=@bank AND SirketKodu=@company", ct, ("@id", I(old, "ID")), ("@bank", I(old, "BankaHesapId")), ("@company", this.context.Company));
    }
    private async Task WriteCustomer(CashDocumentSave input, int id, decimal fx, decimal total, int currency, CancellationToken ct)
    {
        // Type 1 credits the customer and type 2 debits; AcikTutar starts equal to Tutar.
        if (input.Type is not (1 or 2) || input.CustomerId <= 0) throw new ArgumentException("Cari kasa işlemi geçersiz.");
        Dictionary<string, object?> values = new()
        {
            ["Borc"] = input.Type == 2 ? total : 0,
            ["Alacak"] = input.Type == 1 ? total : 0,
            ["Tutar"] = total, ["AcikTutar"] = total, ["DovizTutar"] = fx,
            ["DovizKuru"] = SourceReceipt(input) ? CashReceiptRules.Calculate(input.Amount, input.Rate, currency).Item6 : input.Rate,
            ["Aciklama"] = CashRules.TypeName(input.Type) + " " + input.ExtraDescription,
            ["GizliAciklama"] = input.PrivateDescription, ["BelgeOzelKodu"] = input.SpecialCode,
            ["No"] = input.Number, ["BelgeNo"] = input.Number, ["KaydedenKullanici"] = this.context.UserName + " · Web App"
        };
        await this.ValidateStorage("CariHareketleri", values, ct);
        await using SqlCommand insert = new("INSERT dbo.CariHareketleri(CariId,HareketBelgeId,HareketModul,SirketKodu,BolumKodu,Turu,GirisCikisKodu,Borc,Alacak,Tutar,AcikTutar,DovizTuru,DovizTutar,DovizKuru,Tarih,Vade,KayitTarihi,KaydedenKullanici,Aciklama,GizliAciklama,No,BelgeNo,BelgeOzelKodu,AmbarId,ProjeId,PlasiyerId,GizliBelge) VALUES(@customer,@id,4,@company,@dept,@type,@direction,@Borc,@Alacak,@Tutar,@AcikTutar,@currency,@DovizTutar,@DovizKuru,@date,@due,@now,@KaydedenKullanici,@Aciklama,@GizliAciklama,@No,@BelgeNo,@BelgeOzelKodu,-1,@project,@salesperson,@hidden)", this.connection, this.transaction) { CommandTimeout = this.timeout };
        foreach ((string key, object? value) in values) insert.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
        // Type 2 gets Turu 10 and direction -1, type 1 Turu 1 and direction 1; RemoveLedgers
        // expects the amount on the side that matches.
        foreach (var p in new (string, object?)[] { ("@customer", input.CustomerId), ("@id", id), ("@company", this.context.Company), ("@dept", input.Department), ("@type", input.Type == 2 ? 10 : 1), ("@direction", input.Type == 2 ? -1 : 1), ("@currency", currency), ("@date", input.Date), ("@due", input.DueDate), ("@now", DateTime.Now), ("@project", input.ProjectId), ("@salesperson", input.SalespersonId), ("@hidden", input.Hidden) }) insert.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        await insert.ExecuteNonQueryAsync(ct);
    }
    private async Task WriteBank(CashDocumentSave input, int id, decimal fx, decimal total, int currency, CancellationToken ct)
    {
        // Type 70 credits the bank, while 71 and 72 debit it. Type 72 is stored as Turu 13 with
        // the card id, and only type 71 gets direction -1.
        if (input.Type is not (70 or 71 or 72) || input.BankId <= 0) throw new ArgumentException("Banka kasa işlemi geçersiz.");
        Dictionary<string, object?> values = new() { ["Borc"] = input.Type is 71 or 72 ? total : 0, ["Alacak"] = input.Type == 70 ? total : 0, ["Tutar"] = total, ["DovizTutar"] = fx, ["DovizKuru"] = input.Rate, ["No"] = input.Number, ["Aciklama"] = CashRules.TypeName(input.Type) + " " + input.ExtraDescription, ["GizliAciklama"] = input.PrivateDescription };
        await this.ValidateStorage("BankaHareketleri", values, ct);
        await using SqlCommand insert = new("INSERT dbo.BankaHareketleri(BankaId,KasaId,HareketBelgeId,HareketModul,SirketKodu,BolumKodu,Turu,GirisCikisKodu,Borc,Alacak,Tutar,DovizTuru,DovizTutar,DovizKuru,Tarih,KayitTarihi,No,Aciklama,GizliAciklama,ProjeId,PlasiyerId,KrediKartiId) VALUES(@bank,@cash,@id,4,@company,@dept,@type,@direction,@Borc,@Alacak,@Tutar,@currency,@DovizTutar,@DovizKuru,@date,@now,@No,@Aciklama,@GizliAciklama,@project,@salesperson,@card)", this.connection, this.transaction) { CommandTimeout = this.timeout };
        foreach ((string key, object? value) in values) insert.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
        foreach (var p in new (string, object?)[] { ("@card", input.Type == 72 ? input.CreditCardId : 0), ("@bank", input.BankId), ("@cash", input.CashId), ("@id", id), ("@company", this.context.Company), ("@dept", input.Department), ("@type", input.Type == 72 ? 13 : input.Type), ("@direction", input.Type == 71 ? -1 : 1), ("@currency", currency), ("@date", input.Date), ("@now", DateTime.Now), ("@project", input.ProjectId), ("@salesperson", input.SalespersonId) }) insert.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        await insert.ExecuteNonQueryAsync(ct);
    }
    internal async Task<int> Save(CashDocumentSave input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null, bool checkCashLimit = true)
    {
        // The scope from Open must still hold.
        if (input.Scope != this.context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti. Fişi yeniden açın.");
        if (!CashDocumentRules.Types.Contains(input.Type)) throw new ArgumentException("Bu kayıt türü için ayrı işlem işleyicisi gereklidir.");
        // Ids that do not belong to the type are zeroed, so a stale id on the form is neither
        // checked nor stored. Example: a type 1 voucher sent with BankId 5 saves BankaHesapId 0.
        input = input with
        {
            CustomerId = (input.Type is 1 or 2) ? input.CustomerId : 0,
            BankId = (input.Type is 70 or 71 or 72) ? input.BankId : 0,
            CreditCardId = input.Type == 72 ? input.CreditCardId : 0,
            ChequeId = (input.Type is 30 or 31 or 32 or 34 or 35) ? input.ChequeId : 0,
            CounterCashId = input.Type == 91 ? input.CounterCashId : 0,
            AccountingId = input.Type == 80 ? input.AccountingId : 0
        };
        // Shape checks run before any database work: a non-negative Id, a number, a due date
        // inside the accepted range, status 0 or 1, and a known numbering mode.
        if (input.Id < 0 || input.Number == null || input.DueDate < new DateTime(1753, 1, 1) || input.DueDate.Year >= 9999 || input.Status is not (0 or 1) || input.NumberMode is not ("manual" or "standard" or "dynamic")) throw new ArgumentException("Fiş numarası, vade ve durumu kontrol edin.");
        string number = ReceiptNumber(input);
        this.verifySource();
        // Joins an active transaction (from SaveBatch, CreateFinanceEntry or SaveInTransaction)
        // without committing; otherwise opens and owns a new serializable one.
        bool owned = this.transaction == null;
        using SqlTransaction? tx = owned ? (SqlTransaction)await this.connection.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        SqlTransaction scopedTransaction = this.transaction ?? tx!;
        this.transaction = scopedTransaction;
        try
        {
            Dictionary<string, object?> card = await this.Cash(input.CashId, ct);
            Dictionary<string, object?>? old = input.Id > 0 ? await this.Document(input.CashId, input.Id, ct) : null;
            // New vouchers are compared against the cash card hash, existing ones against the
            // Graph hash.
            if (input.Version != Version(old == null ? card : await this.Graph(input.CashId, input.Id, ct))) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
            // The 16-character limit applies only when LimitNumber is set and the number is new or
            // changed.
            if (this.context.LimitNumber && number.Length > 16 && (old == null || S(old, "No") != number)) throw new ArgumentException("Fiş numarası en fazla 16 karakter olabilir.");
            // Marking a voucher hidden needs admin or CanHidden, unless it was already hidden.
            if (input.Hidden == true && !this.context.Admin && !this.context.CanHidden && (old == null || old.GetValueOrDefault("GizliBelge") is not true)) throw new ErpAccessDeniedException();
            // A null Hidden needs TriState, unless the stored value was already null.
            if (input.Hidden == null && !this.context.TriState && (old == null || old.GetValueOrDefault("GizliBelge") != null)) throw new ArgumentException("Belirsiz belge niteliği bu şirkette desteklenmiyor. Desteklenen niteliği seçin.");
            Dictionary<string, object?>? oldCounter = null;
            if (old != null)
            {
                // An existing voucher must pass every guard and keep its type.
                await this.GuardExisting(old, ct);
                if (I(old, "Turu") != input.Type) throw new ArgumentException("Kayıtlı fişin türü değiştirilemez.");
                if (input.Type == 91)
                {
                    // The pair is loaded through input.CounterCashId, so it must still sit in that
                    // cash, and it must point back at this voucher.
                    oldCounter = await this.Document(input.CounterCashId, I(old, "KasaFisId"), ct);
                    await this.GuardExisting(oldCounter, ct);
                    if (I(oldCounter, "KasaFisId") != input.Id || I(oldCounter, "Turu") != 91) throw new CardRuleException("Virman çifti uyuşmuyor.");
                }
                // Old side records are undone before revalidation. The cheque's status and
                // collected total, and the card installments, are therefore back in their earlier
                // state when ValidateCheque and PayCardInstallments run.
                await this.RemoveLedgers(old, ct);
                await this.UndoCheque(old, ct);
                await this.UndoCardPayments(old, ct);
            }
            if (input.Type == 34)
            {
                Dictionary<string, object?> asset = await this.Cheque(input.Type, input.ChequeId, ct);
                // Type 34 always takes its customer from the note's VerenCariId, overriding the
                // input; a positive id is checked for access.
                input = input with { CustomerId = I(asset, "VerenCariId") };
                if (input.CustomerId > 0)
                {
                    List<Dictionary<string, object?>> rows = await this.Rows("SELECT YetkiKodu,Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", this.context.Company));
                    Dictionary<string, object?>? c = rows.SingleOrDefault();
                    if (c == null || !this.context.CanCode(c["YetkiKodu"]) || (!this.context.Admin && this.context.HiddenCustomerTypes?.Contains((short)I(c, "Turu")) == true)) throw new ErpAccessDeniedException();
                }
            }
            await this.ValidateReferences(input, card, ct, old == null ? 0 : I(old, "CariId"));
            // A currency of 0 falls back to the card's currency, and a card currency of 0 counts
            // as 1.
            int currency = input.CurrencyId > 0 ? input.CurrencyId : Math.Max(1, I(card, "DovizTuru"));
            if (input.Type is 30 or 31 or 32 or 34 or 35) await this.ValidateCheque(input, currency, ct);
            // Type 72 stores the bank account linked to the card, not the one that was sent.
            if (input.Type == 72) input = input with { BankId = await this.CreditCardBank(input.CreditCardId, ct) };
            // The number must be unique per company and type, ignoring this voucher and its pair.
            List<Dictionary<string, object?>> same = await this.Rows("SELECT TOP(1) ID FROM dbo.KasaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Turu=@type AND ID<>@id AND ID<>@counter", ct, ("@company", this.context.Company), ("@no", ReceiptNumber(input)), ("@type", input.Type), ("@id", input.Id), ("@counter", oldCounter == null ? 0 : I(oldCounter, "ID")));
            if (same.Count > 0) throw new CardRuleException("Bu numaralı fiş zaten var. Tekrar kayıt oluşturulmadı.");
            (decimal, decimal, decimal, decimal, decimal, decimal?) receipt = SourceReceipt(input)
                ? CashReceiptRules.Calculate(input.Amount, input.Rate, currency)
                : default;
            (decimal debit, decimal credit, decimal fx, decimal total) amounts = SourceReceipt(input)
                ? (receipt.Item1, receipt.Item2, receipt.Item3, receipt.Item4)
                : CashDocumentRules.Calculate(input.Type, input.Amount, input.Debit, input.Credit, input.Rate);
            // Source receipts get debit, credit, foreign amount, total, customer total and
            // customer rate from CashReceiptRules; other vouchers get their amounts from
            // CashDocumentRules. The limit is checked on the unrounded total, which limitTotal
            // keeps for the log. The total is then rounded to the scale of the Toplam column
            // before writing.
            if (checkCashLimit) this.RequireLimit(input, amounts.total);
            decimal limitTotal = amounts.total;
            amounts.total = await this.StoredAmount(amounts.total, "KasaFisleri", "Toplam", ct);
            int id = await this.WriteCash(input, input.Id, currency, amounts.debit, amounts.credit, amounts.fx, amounts.total, ct);
            bool normal = input.Status == 0;
            // Ledger rows are written only for status 0. Status 1 vouchers have none, which is
            // what RemoveLedgers expects.
            if (normal && input.Type is 1 or 2) await this.WriteCustomer(input, id, amounts.fx, SourceReceipt(input) ? receipt.Item5 : amounts.total, currency, ct);
            if (normal && input.Type is 70 or 71 or 72) await this.WriteBank(input, id, amounts.fx, amounts.total, currency, ct);
            // Cheque movements are written whatever the status.
            if (input.Type is 30 or 31 or 32 or 34 or 35) await this.WriteCheque(input, id, ct);
            if (input.Type == 72 && input.PayCardInstallments && input.Status == 0) await this.PayCardInstallments(input, id, amounts.total, ct);
            if (input.Type == 91)
            {
                Dictionary<string, object?> counter = await this.Cash(input.CounterCashId, ct);
                int counterCurrency = Math.Max(1, I(counter, "DovizTuru"));
                bool sameCurrency = currency == counterCurrency;
                // With the same currency, the foreign amount is reused. Otherwise the total is
                // divided by CounterRate and rounded to the DovizToplami scale. Example: a total
                // of 3000 at CounterRate 30 gives 100.
                decimal counterForeign = sameCurrency ? amounts.fx : await this.StoredAmount(amounts.total / input.CounterRate, "KasaFisleri", "DovizToplami", ct);
                // The pair gets this cash as its counter, the counter rate when the currencies
                // differ, and a description naming this cash.
                CashDocumentSave counterInput = input with { CashId = input.CounterCashId, CounterCashId = input.CashId, Rate = sameCurrency ? input.Rate : input.CounterRate, Description = S(card, "KasaKodu") + " " + S(card, "Adi") + " Kasasından Virman Fişi" };
                // Debit and credit swap sides: when this voucher credits, the pair debits
                // counterForeign, and the other way round, while Toplam stays the same TL total.
                // An edit updates the old pair instead of inserting a new one.
                int pair = await this.WriteCash(counterInput, oldCounter == null ? 0 : I(oldCounter, "ID"), counterCurrency, amounts.credit > 0 ? counterForeign : 0, amounts.debit > 0 ? counterForeign : 0, counterForeign, amounts.total, ct);
                // Both vouchers then point at each other through KasaFisId, which LinkedCounter
                // and GuardExternalLinks rely on.
                await this.Execute("UPDATE dbo.KasaFisleri SET KasaFisId=@counter WHERE ID=@id AND SirketKodu=@company; UPDATE dbo.KasaFisleri SET KasaFisId=@id WHERE ID=@counter AND SirketKodu=@company", ct, ("@counter", pair), ("@id", id), ("@company", this.context.Company));
            }
            if (checkCashLimit) await this.LogLimit(input, limitTotal, id, true, ct);
            // The number is consumed on the same transaction as the voucher.
            await ErpNumbering.Consume(this.connection, scopedTransaction, new ErpNumberScope(this.context.Company, this.context.UserId, input.Department, 4, input.Type), input.NumberMode, input.NumberTemplateId, ReceiptNumber(input), ct, SourceReceipt(input) && input.NumberMode == "standard");

            await ErpBusinessLog.Write(this.connection, scopedTransaction, this.timeout, this.context.Company, this.context.UserId, this.context.UserName,
                4, input.Type, id,
                "Kasa fişi · " + CashRules.TypeName(input.Type), input.Id == 0, ct, false, null, null, null);
            // beforeCommit runs last on the same transaction, after logging; CreateFinanceEntry
            // uses it to adjust the ledger.
            if (beforeCommit != null) await beforeCommit(scopedTransaction, id, ct);
            this.verifySource();
            if (owned) await tx!.CommitAsync(ct);
            return id;
        }
        finally { if (owned) this.transaction = null; }
    }
    internal async Task<int> SaveInTransaction(CashDocumentSave input, SqlTransaction tx, CancellationToken ct)
    {
        // Runs only with no active transaction and on this connection; Save then joins tx and
        // leaves the commit to the caller.
        if (this.transaction != null || tx.Connection != this.connection)
            throw new InvalidOperationException("Kasa transaction kapsamı geçersiz.");
        this.transaction = tx;
        try { return await this.Save(input, ct); }
        finally { this.transaction = null; }
    }
    /// <summary>
    /// Source receipts are type 1 vouchers not entered through quick entry. They use
    /// CashReceiptRules and keep their number untrimmed.
    /// </summary>
    private static bool SourceReceipt(CashDocumentSave input) => input.Type == 1 && !input.QuickEntry;
    private async Task<bool> ReceiptLedgerMatches(Dictionary<string, object?> header, Dictionary<string, object?> ledger, CancellationToken ct)
    {
        // A type 1 ledger row must have the voucher's currency, no Borc, and Tutar equal to
        // Alacak.
        if (I(ledger, "DovizTuru") != I(header, "DovizTuru") || N(ledger, "Borc") != 0 || N(ledger, "Tutar") != N(ledger, "Alacak")) return false;
        // The foreign amount, rounded to the DovizToplami scale, must equal the header's.
        decimal storedForeign = await this.StoredAmount(N(ledger, "DovizTutar"), "KasaFisleri", "DovizToplami", ct);
        if (storedForeign != N(header, "DovizToplami")) return false;
        // For currency 1 or less, the TL amount is compared with DovizToplami after rounding to
        // that column's scale.
        if (I(header, "DovizTuru") <= 1) return await this.StoredAmount(N(ledger, "Tutar"), "KasaFisleri", "DovizToplami", ct) == N(header, "DovizToplami");
        decimal storedTurkish = await this.StoredAmount(N(ledger, "Tutar"), "KasaFisleri", "Toplam", ct);
        // Foreign vouchers compare the TL amount rounded to the Toplam scale. When the header rate
        // is 0 and the ledger Tutar is 0, the header's own foreign amount rounded to Toplam must
        // equal Toplam instead.
        return storedTurkish == N(header, "Toplam") || (N(header, "DovizKuru") == 0 && N(ledger, "Tutar") == 0 && await this.StoredAmount(N(header, "DovizToplami"), "KasaFisleri", "Toplam", ct) == N(header, "Toplam"));
    }
    private static string ReceiptNumber(CashDocumentSave input)
    {
        // A null number is always refused, and a blank one outside source receipts. Source
        // receipts keep the number as given; others are trimmed, so a number with spaces around 12
        // becomes 12.
        if (input.Number == null || !SourceReceipt(input) && string.IsNullOrWhiteSpace(input.Number)) throw new ArgumentException("Fiş numarasını kontrol edin.");
        return SourceReceipt(input) ? input.Number : input.Number.Trim();
    }
    internal async Task DeleteInTransaction(int cashId, int id, SqlTransaction tx, CancellationToken ct)
    {
        // Works on the caller's transaction and connection.
        if (tx.Connection != this.connection) throw new ArgumentException("İşlem bağlantısı uyuşmuyor.");
        this.transaction = tx;
        try
        {
            // The current Graph hash is computed here, so Delete's version check compares against
            // the state just read. The scope comes from the context for the same reason, and
            // Delete does not commit tx.
            string version = Version(await this.Graph(cashId, id, ct));
            await this.Delete(new CashRecordCommand(id, cashId, version, this.context.Scope, "delete", null, ""), false, ct, tx);
        }
        finally { this.transaction = null; }
    }
}
