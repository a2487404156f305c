/*
 * Handles a cooperative module's member ledger against SQL Server: it reserves document numbers,
 * posts a collection document to an accounting voucher and undoes that posting, previews and
 * writes interest or bulk debit movements, and transfers a card's movements to another card.
 * Posting links a voucher to its source document by tagging the voucher header with source type 39
 * and a marker text, and tagging its detail lines with the source id. PostingRows finds postings
 * through those tags for preview, for version checks, for undo and for edit guards. Preview
 * methods return a version string, and Post or interest-mode Batch refuse with 409 when recomputed
 * state no longer matches it. The transaction field carries the current SqlTransaction into the
 * helper calls that take it.
 */
using Microsoft.Data.SqlClient;

using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{
    /// <summary>
    /// Stored in MuhasebeFisleri.Aciklama3 by Post, and required by every posting query here
    /// together with KaynakTuru=39, so vouchers without this exact text are never treated as
    /// postings of a collection; changing the text hides postings already written.
    /// </summary>
    const string PostingMarker = "Web App - Kooperatif Toplu Sicil Fisi";
    SqlConnection Db => connection;
    CooperativeContext Current => context;
    /// <summary>
    /// Null unless a transaction is in progress; Post assigns the voucher store's transaction for
    /// its callback and clears it in finally.
    /// </summary>
    SqlTransaction? transaction;
    /// <summary>
    /// Column names separated by single spaces.
    /// </summary>
    const string CardFields = "Kodu Adi Soyadi BabaAdi AnneAdi DogumYeri DogumTarihi Il IlKodu Ilce IlceId GirisTarihi CikisTarihi Koy Tel1 CepTel1 CepTel2 Bucak MahalleId Adres TckNo VergiNo BagNo Aktif Aciklama Ozelkod1 Ozelkod2 Ozelkod3 Ozelkod4 Ozelkod5 KapsamDisi GrupKodu DevirTarihi DevirBilgisi BasvuruTarihi BasvuruNo KapiNo DevirBilgisiKullanici";
    const string DocumentFields = "SicilId Tarih No Aciklama BelgeNo EkAciklama BolumKodu PlasiyerId ProjeId Tutar GizliBelge IslemFisiMuhasebeHesapId OdemeTipi Ozelkod Durumu BankaHesapId KasaId PosId OdemeSekliTuru CekNo CekBorclu CekVade CekOdemeYeri SenetNo SenetBorclu SenetVade SenetOdemeYeri EvrakNo EvrakAsilBorclu Vade OdemeYeri FaizOrani";
    /// <summary>
    /// Records a business log entry with the numbering call, all inside one Atomic unit, and
    /// returns only the preview of the standard numbering option.
    /// </summary>
    internal Task<object> ReserveNumber(string mode, CancellationToken ct)
        => Atomic(async () =>
        {
            // "cards" maps to 1, "debt" to 2, and every other string, including unknown ones, to
            // 3.
            int operation = mode == "cards" ? 1 : mode == "debt" ? 2 : 3;
            // The number this returns is discarded; the caller receives only the preview read
            // below.
            await NextNumber(39, operation, ct);
            var options = await ErpNumbering.Read(Db, transaction, new ErpNumberScope(Current.Company,
                Current.UserId, Current.Department, 39, operation), ct, true);
            // First throws when no numbering option has Mode "standard".
            var next = options.First(n => n.Mode == "standard");
            await ErpBusinessLog.Write(Db, transaction, timeout, Current.Company, Current.UserId,
                Current.UserName, 39, operation, 0, "Yeni numara ver", false, ct,
                false, null, "Numara şablonu · Web App");
            // Boxed so the lambda matches Atomic's Task<object> result.
            return (object)new { next = next.Preview };
        }, ct);
    /// <summary>
    /// Maps a CLR value to an XML Schema type name; long, float, null and any unmatched type all
    /// fall through to "string", because type patterns do not match null.
    /// </summary>
    static string DataType(object? value) => value switch
    {
        decimal => "decimal",
        DateTime => "dateTime",
        bool => "boolean",
        byte[] => "base64Binary",
        int or short or byte => "int",
        _ => "string"
    };

    /// <summary>
    /// Uses one query for the whole list, whatever its size: every source id that has a tagged
    /// posting in the company goes into a set, then each row's Muhasebelesti becomes true or false
    /// by a set lookup on its Id.
    /// </summary>
    async Task MarkPostings(List<Dictionary<string, object?>> rows, CancellationToken ct)
    {
        var ids = (await Rows("SELECT DISTINCT d.KaynakBelgeReferans Id FROM dbo.MuhasebeFisleri f JOIN dbo.MuhasebeFisDetaylari d ON d.FisId=f.Id AND d.SirketKodu=f.SirketKodu WHERE f.SirketKodu=@company AND f.KaynakTuru=39 AND f.Aciklama3=@marker AND d.KaynakBelgeTuru=39", ct,
            ("@company", Current.Company), ("@marker", PostingMarker))).Select(r => I(r, "Id")).ToHashSet();
        foreach (var row in rows) row["Muhasebelesti"] = ids.Contains(I(row, "Id"));
    }
    /// <summary>
    /// Builds a fingerprint from the source version, the posting headers and each header's detail
    /// lines ordered by Id, so editing the source, a header or any line yields a different string;
    /// Post compares it with the one PostingPreview returned.
    /// </summary>
    async Task<string> PostingVersion(int id, string sourceVersion, CancellationToken ct)
    {
        var rows = await PostingRows(id, ct);
        var details = new List<object>();
        // One detail query per posting header.
        foreach (var row in rows) details.Add(await Rows("SELECT * FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id ORDER BY Id", ct, ("@id", I(row, "Id"))));
        return Version(new { sourceVersion, rows, details });
    }
    /// <summary>
    /// Returns the headers of tagged vouchers whose lines reference the given source id, or an
    /// empty list when it is unposted; UPDLOCK and HOLDLOCK keep those rows and the key range
    /// locked until the enclosing transaction ends, so concurrent post and undo calls on the same
    /// document wait on each other.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> PostingRows(int id, CancellationToken ct) =>
        await Rows("SELECT DISTINCT f.* FROM dbo.MuhasebeFisleri f WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) ON d.FisId=f.Id AND d.SirketKodu=f.SirketKodu WHERE f.SirketKodu=@company AND f.KaynakTuru=39 AND f.Aciklama3=@marker AND d.KaynakBelgeTuru=39 AND d.KaynakBelgeReferans=@id ORDER BY f.Id", ct, ("@company", Current.Company), ("@marker", PostingMarker), ("@id", id));
    /// <summary>
    /// Checks the collection, then returns the posting state, the lines, the version token Post
    /// needs and the insight widgets for the form.
    /// </summary>
    internal Task<object> PostingPreview(int id, AccountingVoucherContext accounting, CancellationToken ct) =>
        Atomic(async () =>
        {
            var source = await Raw("collections", id, ct);
            RequireCard(source);
            // Only an active document (Durumu 0) with a positive amount qualifies; for example,
            // Tutar 0 or Durumu 1 is rejected.
            if (I(source, "Durumu") != 0 || N(source, "Tutar") <= 0) throw new ArgumentException("Önce geçerli bir tahakkuk seçin.");
            var rows = await PostingRows(id, ct);
            var lines = await Rows("SELECT d.* FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu WHERE f.SirketKodu=@company AND f.KaynakTuru=39 AND f.Aciklama3=@marker AND d.KaynakBelgeTuru=39 AND d.KaynakBelgeReferans=@id ORDER BY d.Id", ct, ("@company", Current.Company), ("@marker", PostingMarker), ("@id", id));
            // A row counts as selected only when the accounting context can see it and the user is
            // allowed on it.
            bool selected = accounting.Visible(source) && Allowed(source, true);
            var insights = new AccountingAccountInsightService(Db, transaction).AddBalances(
                source, lines, "HesapId", accounting.AccountingDate);
            // Asks for the account on the source document and its integration log, keyed like
            // "collections|57" for id 57.
            InsightRequest[] requests =
            {
                new("AccountingAccount", "detail", I(source, "IslemFisiMuhasebeHesapId")),
                new("IntegrationLog", "source", "collections|"+id)
            };
            var supporting = await new FormInsightService(new FormInsightDatabase(Db, transaction),
                new InsightPermissions(i => Allowed(source, true), () => Task.FromResult(true)))
                .Evaluate(timeout, SelectionOnlyPermissions(100, 101, 104), requests, ct);
            // canPost needs a selectable row and no existing posting; relatedData is rebuilt as
            // nested dictionaries, and any value that is not a string-keyed dictionary becomes an
            // empty one.
            return new
            {
                canPost = selected && rows.Count == 0,
                alreadyPosted = rows.Count > 0,
                rows,
                lines,
                version = await PostingVersion(id, SnapshotVersion(await Snapshot("collections", id, ct)), ct),
                department = S(source, "BolumKodu"),
                hidden = B(source, "GizliBelge"),
                amount = N(source, "Tutar"),
                insights = new
                {
                    formCode = "ERP-FORMU-039",
                    selectedRowEmpty = !selected,
                    widgets = insights,
                    relatedData = Dict(insights.GetValueOrDefault("relatedData")).ToDictionary(
                        p => p.Key,
                        p => (object)Dict(p.Value).ToDictionary(x => x.Key, x => (object?)x.Value))
                }
            };
        }, ct);
    /// <summary>
    /// First checks the incoming voucher, then lets AccountingVoucherStore.Save create it and run
    /// the callback, which rechecks the source and tags the new voucher with the posting id it
    /// receives; an exception in the callback stops the post.
    /// </summary>
    internal async Task<int> Post(CooperativePostingSave input, AccountingVoucherContext accounting, CancellationToken ct)
    {
        var v = input.Voucher;
        // The voucher must be new, with status 0 and type 1, and every line must be new, use
        // currency 1 and rate 1; the null check on Lines runs before Any, so a missing list is
        // rejected without throwing a null reference.
        if (input.Scope != Current.Scope || v.Id != 0 || v.Status != 0 || v.Type != 1 || v.Lines == null || v.Lines.Any(l => l.Id != 0 || l.CurrencyId != 1 || l.Rate != 1m)) throw new ArgumentException("Yeni ve TL cinsinden mahsup fişi hazırlayın.");
        var store = new AccountingVoucherStore(Db, accounting, timeout, () => { });
        return await store.Save(v, ct, async (tx, posting) =>
        {
            // Shares the voucher store's transaction for the length of the callback; the finally
            // block clears it even when a check throws, so later calls do not pick up a finished
            // transaction.
            transaction = tx;
            try
            {
                var snapshot = await Snapshot("collections", input.Id, ct);
                var source = snapshot.Item1;
                // A mismatch with the version the preview produced means the document or its
                // postings changed since then, reported as 409.
                if (await PostingVersion(input.Id, SnapshotVersion(snapshot), ct) != input.Version) throw new CardRuleException("Sicil fişi veya bağlı kayıtları değişti. Önizlemeyi yenileyin.", 409);
                // The voucher's department and hidden flag must equal the source's; a missing
                // document date is checked as DateTime.MinValue.
                if (!accounting.Visible(source) || !Allowed(source, true) || v.Department != S(source, "BolumKodu") || v.Hidden != (source.GetValueOrDefault("GizliBelge") as bool?)) throw new ErpAccessDeniedException(); await GuardDate(D(source, "Tarih") ?? DateTime.MinValue, ct);
                if (I(source, "Durumu") != 0 || N(source, "Tutar") <= 0) throw new ArgumentException("Geçerli ve pozitif tutarlı sicil fişi seçin.");
                var rows = await PostingRows(input.Id, ct);
                // Checked again here because PostingRows now holds locks inside the voucher's
                // transaction, so a parallel post shows up here.
                if (rows.Count != 0) throw new CardRuleException("Sicil fişi zaten muhasebeleşmiş.", 409);
                // Both totals must equal the amount exactly; for Tutar 1500, debits must sum to
                // 1500 and credits to 1500.
                if (v.Lines.Sum(l => l.Debit) != N(source, "Tutar") || v.Lines.Sum(l => l.Credit) != N(source, "Tutar")) throw new ArgumentException("Muhasebe borç ve alacak toplamları sicil fişinin TL tutarına eşit olmalıdır.");
                // The header tag and the line tag on the next line together are what make
                // PostingRows match this voucher.
                await Write("MuhasebeFisleri", posting, new() { ["KaynakTuru"] = 39, ["Aciklama3"] = PostingMarker }, ct);
                await Execute("UPDATE dbo.MuhasebeFisDetaylari SET KaynakBelgeTuru=39,KaynakBelgeReferans=@source WHERE FisId=@posting AND SirketKodu=@company", ct, ("@source", input.Id), ("@posting", posting), ("@company", Current.Company));
                await Audit("collections", input.Id, source, "Muhasebeleştir · " + v.Number, ct);
            }
            finally
            {
                transaction = null;
            }
        });
    }
    /// <summary>
    /// Deletes every tagged posting of the document inside one Atomic unit and returns how many
    /// were removed, zero when none exist.
    /// </summary>
    internal Task<object> UndoPosting(CooperativePostingUndo input, AccountingVoucherContext accounting, CancellationToken ct) =>
        Atomic(async () =>
        {
            if (input.Scope != Current.Scope) throw new ErpAccessDeniedException();
            var rows = await PostingRows(input.Id, ct);
            foreach (var row in rows)
            {
                var source = await Raw("collections", input.Id, ct);
                // Postings with an Id at or below the highest protected program record are
                // refused; with a highest value of 500, voucher 480 is denied and 520 may be
                // deleted.
                if (!accounting.Visible(source) || !Allowed(source, true) || !Allowed(row, true) || I(row, "Id") <= await LockProtection.HighestProgramRecord(Db, transaction, timeout, Current.Company, ct)) throw new ErpAccessDeniedException();
                await GuardDate(D(row, "Tarih") ?? DateTime.MinValue, ct);
                // Audited before the delete so the logged row still holds the voucher's contents.
                await Audit("accounting", I(row, "Id"), row, "Virmandan değiştir", ct);
                // Detail lines go first, then the header, both limited to the company.
                await Execute("DELETE FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@company", Current.Company));
                await Execute("DELETE FROM dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@company", Current.Company));
            }
            return new { deleted = rows.Count };
        }, ct);
    /// <summary>
    /// A collection without a member card cannot be posted.
    /// </summary>
    static void RequireCard(Dictionary<string, object?> row)
    {
        // An id of zero or below means no member card is chosen.
        if (I(row, "SicilId") <= 0) throw new ArgumentException("Önce sicil hesabı seçin.");
    }
    /// <summary>
    /// The permission codes answered from the selected row rather than from the user's rights.
    /// </summary>
    static IReadOnlySet<int> SelectionOnlyPermissions(params int[] codes) => codes.ToHashSet();
    /// <summary>
    /// A value that is not a string-keyed dictionary reads as an empty one.
    /// </summary>
    static IReadOnlyDictionary<string, object?> Dict(object? value) => value as IReadOnlyDictionary<string, object?> ?? new Dictionary<string, object?>();
    // Bu fiş muhasebeye gönderilmiş, kaynak kart değiştirilip silinemez.
    async Task GuardPosting(int id, CancellationToken ct)
    {
        // Goes through PostingRows, so inside a transaction the check also locks the posting rows
        // until that transaction ends.
        var rows = await PostingRows(id, ct);
        if (rows.Count > 0) throw new CardRuleException("Sicil fişi muhasebeleşmiş. Değişiklik veya silme öncesinde Muhasebeleştirmeyi Geri Al komutunu kullanın.", 409);
    }

    // Faiz önizlemesi ve toplu işlem için ortak veri okuma.
    // İzin verilmeyen bir hareket bulunursa işlem reddedilir.
    async Task<(List<Dictionary<string, object?>> Cards, List<Dictionary<string, object?>> Rows, string Version)>
        InterestState(CooperativeFilter f, CancellationToken ct)
    {
        // A zero id or an empty code or group switches that filter off; for example, id 0, code ""
        // and group "G1" return every active card in group G1.
        var cards = await Rows("SELECT * FROM dbo.SicilKartlari WHERE SirketKodu=@company AND Aktif=1 AND (@id=0 OR Id=@id) AND (@code='' OR Kodu=@code) AND (@grp='' OR GrupKodu=@grp) ORDER BY Id", ct,
            ("@company", Current.Company), ("@id", f.SicilId), ("@code", f.SicilCode), ("@grp", f.Group));
        var ids = cards.Select(r => I(r, "Id")).ToHashSet();
        // Reads all company movements and keeps, in memory, those belonging to the selected cards.
        var rows = (await Rows("SELECT * FROM dbo.SicilKartHareketleri WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", Current.Company))).Where(r => ids.Contains(I(r, "SicilId"))).ToList();
        if (rows.Any(r => !Allowed(r, true))) throw new ErpAccessDeniedException();
        // The version covers both cards and movements, so interest-mode Batch can detect any
        // change since the preview.
        return (cards, rows, Version(new { cards, rows }));
    }

    /// <summary>
    /// Only movements with an empty AktifBelgeId become debts; a missing date becomes now, and a
    /// missing FaizOrani stays null rather than zero.
    /// </summary>
    static CooperativePeriod[] InterestPeriods(List<Dictionary<string, object?>> cards,
        List<Dictionary<string, object?>> rows, decimal rate, bool replace, DateTime now)
    {
        var list = new List<CooperativePeriod>();
        foreach (var card in cards)
        {
            var debts = rows.Where(r => I(r, "SicilId") == I(card, "Id") && S(r, "AktifBelgeId") == "")
                .Select(r => new CooperativeDebt(I(r, "Id"), D(r, "Tarih") ?? now, N(r, "Borc"), N(r, "Alacak"), N(r, "FaizTutari"), r.GetValueOrDefault("FaizOrani") is null ? null : N(r, "FaizOrani"))).ToArray();
            // now is passed for both date arguments of the rule.
            list.AddRange(CooperativeRules.Interest(debts, rate, replace, now, now));
        }
        return list.ToArray();
    }

    internal Task<object> Preview(CooperativePreview input, CancellationToken ct) =>
        Atomic(async () =>
        {
            var (cards, rows, version) = await InterestState(input.Filter, ct);
            // Read once, so the periods and calculatedAt share the same moment.
            var now = DateTime.Now;
            return new { periods = InterestPeriods(cards, rows, input.Rate, input.ReplaceRate, now), version, calculatedAt = now };
        }, ct);

    /// <summary>
    /// Checks mode, periods, the payment type and the version, then writes one movement per
    /// accepted period and card under a fresh batch id, inside one Atomic unit, returning the count
    /// written and that id.
    /// </summary>
    internal Task<object> Batch(string mode, CooperativeBatch input, CancellationToken ct) => Atomic(async () =>
    {
        if (input.Scope != Current.Scope) throw new ErpAccessDeniedException();
        if (mode is not "debit-batch" and not "interest") throw new ArgumentException("Toplu işlem modu geçersiz.");
        if (input.Periods == null || input.Periods.Length == 0) throw new ArgumentException("Önce dönem/hesap satırlarını oluşturun.");
        if (input.PaymentType > 0) await Ref("KooperatifOdemeTipleri", "Id", input.PaymentType, ct);
        var state = await InterestState(input.Filter, ct);
        // Only interest mode compares versions; debit-batch proceeds on current state.
        if (mode == "interest" && state.Version != input.Version) throw new CardRuleException("Sicil veya hareketler değişmiş. Faizi yeniden hesaplayın.", 409);
        string batch = Guid.NewGuid().ToString(); int count = 0;
        foreach (var card in state.Cards)
        {
            // Interest mode uses only the periods for this card; debit-batch applies every period
            // to every card, so 3 cards and 2 periods give 6 movements.
            var periods = mode == "interest" ? input.Periods.Where(q => q.SicilId == I(card, "Id")) : input.Periods;
            foreach (var period in periods)
            {
                await GuardDate(period.Tarih, ct);
                // The referenced main movement must belong to this card and carry a debit above
                // zero.
                if (mode == "interest" && !state.Rows.Any(k => I(k, "Id") == period.SicilHareketId && I(k, "SicilId") == I(card, "Id") && N(k, "Borc") > 0)) throw new ArgumentException("Faizin ana borç satırı geçersiz.");
                // An existing penalty row for the same main movement is updated instead of
                // inserted, so rerunning interest does not add a duplicate.
                var prior = mode == "interest" ? state.Rows.FirstOrDefault(m => B(m, "GecikmeCezasi") && I(m, "FaizHesapAnaHareketId") == period.SicilHareketId) : null;
                // Interest rows carry the amount in FaizTutari with Borc 0, while debit rows put
                // it in Borc; each row takes a new number, and Aciklama holds the Turkish month
                // name, with " Ay " appended in interest mode.
                var r = new Dictionary<string, object?> {
                    ["GizliBelge"] = false, ["ProjeId"] = 0, ["IslemFisiMuhasebeHesapId"] = 0,
                    ["BelgeNo"] = mode == "interest" ? "Toplu Gecikme" : "Toplu Borç", ["BolumKodu"] = Current.Department, ["PlasiyerId"] = 0,
                    ["Tutar"] = period.Tutar, ["Tarih"] = period.Tarih, ["No"] = await NextNumber(39, 2, ct), ["SirketKodu"] = Current.Company, ["Durumu"] = 0,
                    ["EkAciklama"] = period.Aciklama, ["Aciklama"] = period.Tarih.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + (mode == "interest" ? " Ay " : ""),
                    ["OdemeSekliTuru"] = -1,
                    ["FaizTutari"] = mode == "interest" ? period.Tutar : 0, ["OdemeTipi"] = input.PaymentType,
                    ["SicilId"] = I(card, "Id"), ["BankaHesapId"] = 0, ["KasaId"] = 0, ["PosId"] = 0, ["CekId"] = 0, ["SenetId"] = 0,
                    ["FaizOrani"] = period.FaizOrani, ["Borc"] = mode == "interest" ? 0 : period.Tutar, ["Alacak"] = 0m
                };
                if (!Visible(r)) throw new ErpAccessDeniedException();
                // Interest rows point to their main movement; debit rows share the batch id
                // instead.
                if (mode == "interest") { r["GecikmeCezasi"] = true; r["FaizHesapAnaHareketId"] = period.SicilHareketId; }
                else r["TopluAtamaId"] = batch;
                // Id 0 inserts and the prior row's Id updates; Stamp gets true only for inserts,
                // and the audit label follows the same choice.
                Stamp(r, prior == null); int id = await Write("SicilKartHareketleri", prior == null ? 0 : I(prior, "Id"), r, ct); await Audit("movements", id, r, prior == null ? "Ekle" : "Düzenle", ct);
                count++;
            }
        }
        return new { count, batchId = batch };
    }, ct);

    // Sicil kartını seçilen hedef sicile devreder. Hareketler hedef sicile kopyalanır,
    // kaynak kart pasife alınır, hedef karta devir bilgisi yazılır.
    async Task<object> Transfer(Dictionary<string, object?> source, int targetId, CancellationToken ct)
    {
        // Loads the target, rejects a target equal to the source, copies each source movement to
        // the target, then writes transfer details on the target and deactivates the source; the
        // source movements are left in place.
        var target = await Raw("cards", targetId, ct);
        if (I(source, "Id") == targetId) throw new ArgumentException("Farklı bir hedef sicil seçin.");
        var rows = await Rows("SELECT * FROM dbo.SicilKartHareketleri WHERE SicilId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", I(source, "Id")), ("@company", Current.Company));
        if (rows.Any(r => !Allowed(r, true))) throw new ErpAccessDeniedException();
        // Kodu "K1", Adi "A", Soyadi "B" give the label "K1 - A B".
        string label = S(source, "Kodu") + " - " + S(source, "Adi") + " " + S(source, "Soyadi");
        foreach (var row in rows)
        {
            await GuardDate(D(row, "Tarih") ?? DateTime.MinValue, ct);
            // Only these columns are copied; Id is not among them, so each copy is inserted as a
            // new row rather than overwriting the original.
            string[] sourceFields = "SirketKodu Tur SicilId Tarih No Aciklama Borc Alacak Ekleyen EklemeTarihi Duzenleyen DuzenlemeTarihi Durumu IslemlerBorcId ProjeId BelgeNo EkAciklama BolumKodu PlasiyerId Tutar GizliBelge BankaHesapId IslemFisiMuhasebeHesapId KasaId CekId SenetId CekNo CekBorclu CekVade CekOdemeYeri SenetNo SenetBorclu SenetVade SenetOdemeYeri OdemeTipi OdemeSekliTuru Ozelkod PosId FaizTutari FaizOrani Odeme Tahsilat".Split(' ');
            var copy = row.Where(p => sourceFields.Contains(p.Key)).ToDictionary(p => p.Key!, p => p.Value);
            copy["SicilId"] = targetId; copy["EskiDevirSicilAdi"] = label;
            Stamp(copy, true); int id = await Write("SicilKartHareketleri", 0, copy, ct); await Audit("movements", id, copy, "Devir", ct);
        }
        var push = new Dictionary<string, object?> { ["DevirTarihi"] = DateTime.Now, ["DevirBilgisi"] = label + " Kartından Devir." }; Stamp(push, false); await Write("SicilKartlari", targetId, push, ct);
        // The closing note goes on its own line after any existing Aciklama, or stands alone when
        // that is empty.
        var pull = new Dictionary<string, object?> { ["Aktif"] = false, ["Aciklama"] = (S(source, "Aciklama") == "" ? "" : S(source, "Aciklama") + "\n") + S(target, "Kodu") + " - " + S(target, "Adi") + " " + S(target, "Soyadi") + " Kartına Devir Edilerek Kapandı." }; Stamp(pull, false); await Write("SicilKartlari", I(source, "Id"), pull, ct);
        await Audit("cards", I(source, "Id"), source, "Devir", ct);
        return new { moved = rows.Count };
    }
}
