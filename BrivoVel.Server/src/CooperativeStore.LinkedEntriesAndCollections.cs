/*
 * Keeps the cash, bank, cheque and note records that hang off card movement rows in step with
 * those rows, and builds and tears down cheque and note collection slips. CreateLinked and
 * CreateInstrument write the side records. Linked reads them back with company and permission
 * checks, and RemoveLinked runs those checks before deleting the same records. SaveCollection
 * rebuilds a slip by calling RemoveCollection on the previous version, then writes a header, one
 * instrument and detail per positive line, and a single summarising movement row. PendingReceipts
 * lists movements that are not yet on a slip, each with a version taken from its snapshot.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;


namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{

    async Task<object> Linked(Dictionary<string, object> row, CancellationToken ct)
    {
        var id = I(row, "Id");
        var cash = await Rows("SELECT * FROM dbo.KasaFisleri WHERE @id>0 AND KooperatifSicilFisId=@id ORDER BY ID", ct, ("@id", id));
        var banks = await Rows("SELECT * FROM dbo.BankaHareketleri WHERE @id>0 AND HareketModul=39 AND HareketBelgeId=@id ORDER BY ID", ct, ("@id", id));
        // The Ref results are discarded, so each KasaId and BankaId is passed through Ref only for
        // whatever Ref enforces on the referenced card or account.
        foreach (var f in cash) { if (S(f, "SirketKodu") != Current.Company || !Allowed(f, true)) throw new ErpAccessDeniedException(); await Ref("KasaKartlari", "ID", I(f, "KasaId"), ct); }
        foreach (var h in banks) { if (S(h, "SirketKodu") != Current.Company || !Allowed(h, true)) throw new ErpAccessDeniedException(); await Ref("BankaHesaplari", "ID", I(h, "BankaId"), ct); }
        var instruments = new List<object>();
        // Each tuple pairs the Cek flag stored on movements with the row field holding the
        // instrument id and the table of its card, so cheques and notes share one path.
        foreach (var (check, field, table) in new[] { (true, "CekId", "Cekler"), (false, "SenetId", "Senetler") })
            if (I(row, field) > 0)
            {
                var card = await Ref(table, "Id", I(row, field), ct);
                // A hidden card requires Current.CanHidden, and its movements are checked with
                // Visible rather than Allowed.
                if (B(card, "GizliBelge") && !Current.CanHidden) throw new ErpAccessDeniedException();
                var moves = await Rows("SELECT * FROM dbo.CekSenetHareketleri WHERE CekSenetId=@id AND Cek=@check ORDER BY Id", ct, ("@id", I(row, field)), ("@check", check));
                if (moves.Any(r => S(r, "SirketKodu") != Current.Company || !Visible(r))) throw new ErpAccessDeniedException();
                instruments.Add(new { check, card, movements = moves });
            }
        return new { cash, banks, instruments };
    }

    /// <summary>
    /// Deletion relies on Linked running first: it throws before any DELETE if a linked record is
    /// foreign or not permitted, so a denied row leaves everything in place. Every DELETE is also
    /// scoped to the current company.
    /// </summary>
    async Task RemoveLinked(Dictionary<string, object> row, CancellationToken ct)
    {
        await Linked(row, ct);
        var id = I(row, "Id");
        await Execute("DELETE dbo.KasaFisleri WHERE @id>0 AND KooperatifSicilFisId=@id AND SirketKodu=@company; DELETE dbo.BankaHareketleri WHERE @id>0 AND HareketModul=39 AND HareketBelgeId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", Current.Company));
        foreach (var (check, field, table) in new[] { (true, "CekId", "Cekler"), (false, "SenetId", "Senetler") })
            if (I(row, field) > 0)
            {
                // Movements are deleted before the card their CekSenetId points to. The
                // interpolated table name comes only from the fixed tuple.
                await Execute("DELETE dbo.CekSenetHareketleri WHERE CekSenetId=@id AND Cek=@check AND SirketKodu=@company", ct, ("@id", I(row, field)), ("@check", check), ("@company", Current.Company));
                await Execute($"DELETE dbo.[{table}] WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(row, field)), ("@company", Current.Company));
            }
    }

    /// <summary>
    /// Writes the side record for OdemeSekliTuru: 1 makes a cash voucher, 0 (incoming transfer) and
    /// 2 (POS) make a bank movement, and 3 and 4 make a cheque or note. Kinds 5 and 90 pass the
    /// check below but write nothing. Any other kind is rejected with status 409.
    /// </summary>
    async Task CreateLinked(Dictionary<string, object> row, CancellationToken ct)
    {
        var kind = I(row, "OdemeSekliTuru");
        var id = I(row, "Id");
        var member = await Raw("cards", I(row, "SicilId"), ct);
        var name = S(member, "Adi") + " " + S(member, "Soyadi");
        var amount = N(row, "Tutar");
        if (kind is not ((>= 0 and <= 5) or 90)) throw new CardRuleException("Tahsilat türünü kendi kaynak bordrosundan açın.", 409, null);
        if (kind == 1)
        {
            // The voucher's KasaId is taken from the card returned by Ref rather than from the
            // row.
            var cash = await Ref("KasaKartlari", "ID", I(row, "KasaId"), ct);
            var data = new Dictionary<string, object>
            {
                ["Aciklama"] = "Sicil Tahsilatı " + name,
                ["ProjeId"] = I(row, "ProjeId"),
                ["BankaHesapId"] = 0,
                ["BelgeNo"] = S(row, "BelgeNo"),
                ["BolumKodu"] = S(row, "BolumKodu"),
                ["CariFisId"] = 0,
                ["CariId"] = 0,
                ["CekSenId"] = 0,
                ["VadeTarihi"] = D(row, "Tarih"),
                ["Alacak"] = 0m,
                ["Borc"] = amount,
                ["DovizToplami"] = amount,
                ["DovizTuru"] = 1,
                ["Toplam"] = amount,
                ["Durumu"] = I(row, "Durumu"),
                ["EkAciklama"] = S(row, "EkAciklama"),
                ["KooperatifSicilFisId"] = id,
                ["KasaId"] = I(cash, "ID"),
                ["No"] = S(row, "No"),
                ["Ozelkod"] = S(row, "Ozelkod"),
                ["PerakendeFisId"] = 0,
                ["PersonelFisDetayId"] = 0,
                ["PlasiyerId"] = I(row, "PlasiyerId"),
                ["SirketKodu"] = Current.Company,
                ["Tarih"] = D(row, "Tarih"),
                ["Turu"] = 39,
                ["ZiraatSicilIslemId"] = 0
            };
            Stamp(data, true, true);
            await Write("KasaFisleri", 0, data, ct, "ID");
        }
        else if (kind == 0 || kind == 2)
        {
            // For POS receipts the bank account comes from the POS record, otherwise from the row.
            // Either way it goes through Ref before anything is written.
            var pos = kind == 2 ? await Ref("VisaPoslar", "PosId", I(row, "PosId"), ct) : null;
            var bankId = pos == null ? I(row, "BankaHesapId") : I(pos, "BankaHesapId");
            await Ref("BankaHesaplari", "ID", bankId, ct);
            // A transfer whose Durumu is not 0 stops after the account lookup and writes no bank
            // movement.
            if (kind == 0 && I(row, "Durumu") != 0) return;
            var data = new Dictionary<string, object>
            {
                ["Aciklama"] = kind == 0 ? "Sicil Gelen Havale / Eft " + name : S(pos, "Kodu") + " Pos Tahsilatı Sicil Kart :" + name,
                ["KasaId"] = 0, ["PlasiyerId"] = I(row, "PlasiyerId"), ["BolumKodu"] = S(row, "BolumKodu"), ["BankaId"] = bankId,
                ["HareketBelgeId"] = id, ["HareketModul"] = 39, ["SirketKodu"] = Current.Company, ["No"] = S(row, "No"),
                ["KayitTarihi"] = DateTime.Now, ["Tarih"] = D(row, "Tarih"), ["ProjeId"] = I(row, "ProjeId"), ["Turu"] = kind == 0 ? 39 : 22,
                ["GirisCikisKodu"] = 1, ["Borc"] = amount, ["Alacak"] = 0m, ["Tutar"] = amount, ["DovizTuru"] = 1, ["DovizTutar"] = kind == 0 ? amount : 0m
            };
            // POS-only fields. Komisyon is amount/100 × rate, so 1000 at KomisyonOrani 2.5 gives
            // 25. BlokeCozulmeZamani adds VadeHesabaGecmeGunu days to the row date, or to today
            // when the date is null; 3 days from the 10th gives the 13th.
            if (pos != null) { data["CariHesapNo"] = ""; data["CariIban"] = ""; data["CariId"] = 0; data["DovizKuru"] = 0m; data["Komisyon"] = amount / 100 * N(pos, "KomisyonOrani"); data["VisaPosId"] = I(pos, "PosId"); data["GizliBelge"] = B(row, "GizliBelge"); data["VisaPosCozuldu"] = false; data["BlokeCozulmeZamani"] = (D(row, "Tarih") ?? DateTime.Today).AddDays((Double)I(pos, "VadeHesabaGecmeGunu")); }
            await Write("BankaHareketleri", 0, data, ct, "ID");
        }
        else if (kind is 3 or 4)
        {
            // The new instrument id goes both into the in-memory row and onto the stored movement
            // row, so a later Linked or RemoveLinked finds it. A non-positive amount makes
            // CreateInstrument return 0, which is stored as is.
            var instrument = await CreateInstrument(row, kind == 3, member, ct);
            var Property = kind == 3 ? "CekId" : "SenetId";
            row[Property] = instrument;
            await Write("SicilKartHareketleri", id, new Dictionary<string, object> { [Property] = instrument }, ct);
        }
    }

    /// <summary>
    /// Creates a cheque card (check true) or note card plus its first movement, and returns the
    /// card id. A zero or negative Tutar returns 0 with nothing written. Fields are read through
    /// the Cek or Senet prefix.
    /// </summary>
    async Task<int> CreateInstrument(Dictionary<string, object> row, bool check, Dictionary<string, object> member, CancellationToken ct)
    {
        if (N(row, "Tutar") <= 0) return 0;
        var prefix = check ? "Cek" : "Senet";
        var hidden = B(row, "GizliBelge");
        var debtor = S(row, prefix + "Borclu");
        // When no debtor name is given, the card holder's name and TckNo are used. Ciro is set
        // only for a cheque with an explicitly named debtor.
        var empty = debtor == "";
        if (empty) debtor = S(member, "Adi") + " " + S(member, "Soyadi");
        // The numbering series is chosen by kind and hidden flag: cheque 21, hidden cheque 25,
        // note 23, hidden note 27.
        var no = await NextNumber(6, check ? (hidden ? 25 : 21) : (hidden ? 27 : 23), ct);
        // Vade falls back in order. A cheque uses CekVade, then Tarih. A note uses Vade, then
        // SenetVade parsed from text, then Tarih.
        var data = new Dictionary<string, object>
        {
            ["Aciklama"] = "Sicil Kart Kayıt " + S(member, "Adi") + " " + S(member, "Soyadi"), ["BorcluAdi"] = debtor,
            ["BorcluVergiNoTckNo"] = empty ? S(member, "TckNo") : "", ["GizliBelge"] = hidden, ["Ciro"] = check && !empty,
            ["DovizTuru"] = 1, ["DovizTutari"] = N(row, "Tutar"), ["Tur"] = 1, ["Durumu"] = 0, ["VerenCariId"] = 0, ["No"] = no,
            ["OdemeYeri"] = S(row, prefix + "OdemeYeri"), ["Ozelkod"] = "Sicil Kart Kooperatif", ["SeriNo"] = S(row, prefix + "No"),
            ["SirketKodu"] = Current.Company, ["Tutar"] = N(row, "Tutar"),
            ["Vade"] = check ? (D(row, "CekVade") ?? D(row, "Tarih")) : (D(row, "Vade") ?? (DateTime.TryParse(S(row, "SenetVade"), out var vade) ? vade : D(row, "Tarih")))
        };
        if (check) { data["Banka"] = S(row, "Banka"); data["BankaHesapNo"] = ""; data["BankaIBAN"] = ""; data["BankaId"] = 0; }
        Stamp(data, true, true);
        // The card is written first because the movement needs its new id in CekSenetId.
        var id = await Write(check ? "Cekler" : "Senetler", 0, data, ct);
        var movement = new Dictionary<string, object>
        {
            ["Aciklama"] = "Kooperatif Sicil Kartından Giriş", ["CekSenetId"] = id, ["SonrakiDurumu"] = 0,
            ["Banka"] = check ? S(data, "Banka") : "", ["BankaHesapNo"] = "", ["BankaIBAN"] = "", ["BankaId"] = 0,
            ["BorcluAdi"] = debtor, ["BorcluVergiNoTckNo"] = S(data, "BorcluVergiNoTckNo"), ["Tarih"] = D(row, "Tarih"),
            ["PlasiyerId"] = I(row, "PlasiyerId"), ["SirketKodu"] = Current.Company, ["BolumKodu"] = S(row, "BolumKodu"), ["BordroId"] = 0,
            ["CekSenetTuru"] = 1, ["Senet"] = !check, ["Cek"] = check
        };
        await Write("CekSenetHareketleri", 0, movement, ct);
        return id;
    }

    /// <summary>
    /// Undoes a collection slip. It first guards the header's posting and date, then for each
    /// movement attached to the slip checks permission and date, removes linked records, audits,
    /// and deletes the row. A null date is guarded as DateTime.MinValue.
    /// </summary>
    async Task RemoveCollection(Dictionary<string, object> header, CancellationToken ct)
    {
        await GuardPosting(I(header, "Id"), ct);
        await GuardDate(D(header, "Tarih") ?? DateTime.MinValue, ct);
        var allowed = await Rows("SELECT * FROM dbo.SicilKartHareketleri WHERE TopluOdemeFisId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", I(header, "Id")), ("@company", Current.Company));
        foreach (var row in allowed)
        {
            if (!Allowed(row, true)) throw new ErpAccessDeniedException();
            await GuardDate(D(row, "Tarih") ?? DateTime.MinValue, ct);
            await RemoveLinked(row, ct);
            await Audit("movements", I(row, "Id"), row, "Sil", ct);
            await Execute("DELETE dbo.SicilKartHareketleri WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@company", Current.Company));
        }
        var details = await Rows("SELECT * FROM dbo.SicilKartTopluFisDetaylari WHERE TopluOdemeFisId=@id AND SirketKodu=@company ORDER BY Id", ct, ("@id", I(header, "Id")), ("@company", Current.Company));
        // Each detail row gets the header's BolumKodu and GizliBelge and Id 0. With Id 0 the cash
        // and bank queries in Linked and RemoveLinked match nothing, so only the cheque or note
        // named by CekId or SenetId is checked and deleted.
        foreach (var detail in details) { detail["BolumKodu"] = header.GetValueOrDefault("BolumKodu"); detail["GizliBelge"] = header.GetValueOrDefault("GizliBelge"); detail["Id"] = 0; await RemoveLinked(detail, ct); }
        await Execute("DELETE dbo.SicilKartTopluFisDetaylari WHERE TopluOdemeFisId=@id AND SirketKodu=@company", ct, ("@id", I(header, "Id")), ("@company", Current.Company));
    }

    /// <summary>
    /// Saves a cheque slip (Turu 7) or note slip (Turu 8) by deleting any previous version outright
    /// and writing it again. An edit therefore produces new instrument and detail rows rather than
    /// updating the old ones. The type cannot change between versions, and the number must be
    /// unique within its type.
    /// </summary>
    async Task<object> SaveCollection(CooperativeSave input, Dictionary<string, object> values, Dictionary<string, object> merged, Dictionary<string, object>? previous, CancellationToken ct)
    {
        var kind = I(merged, "Turu");
        if (kind is not 7 and not 8) throw new ArgumentException("Çek veya senet bordrosu seçin.");
        if (previous != null && I(previous, "Turu") != kind) throw new ArgumentException("Bordro türü değiştirilemez.");
        var allLines = input.Lines ?? throw new ArgumentException("Bordro kalemlerini girin.");
        // Lines with Amount 0 or less get no instrument or detail row, but the header total still
        // sums every line. Amounts 500, 0 and -100 give Tutar 400 with one detail.
        var lines = allLines.Where(l => l.Amount > 0).ToArray();
        await Unique("SicilKartTopluFisler", "No", S(merged, "No"), input.Id, "AND Turu=" + kind, ct);
        // The uniqueness check runs before RemoveCollection, so a duplicate number fails before
        // the old version is removed.
        if (previous != null) await RemoveCollection(previous, ct);
        var fields = "SicilId Tarih No Aciklama BelgeNo EkAciklama BolumKodu PlasiyerId ProjeId GizliBelge Ozelkod Durumu Turu".Split(' ');
        var header = merged.Where(p => fields.Contains(p.Key)).ToDictionary();
        header["Tutar"] = allLines.Sum(l => l.Amount); header["SirketKodu"] = Current.Company; Stamp(header, previous == null, true);
        var id = await Write("SicilKartTopluFisler", input.Id, header, ct);
        var member = await Raw("cards", I(merged, "SicilId"), ct);
        foreach (var line in lines)
        {
            // Line values are stored under both the Cek and Senet keys, with the description also
            // as Banka, so CreateInstrument finds them whichever prefix it reads.
            var movement = new Dictionary<string, object>(header) { ["Tarih"] = line.Date, ["Tutar"] = line.Amount, ["No"] = line.Number, ["Aciklama"] = line.Description, ["CekNo"] = line.DocumentNumber, ["SenetNo"] = line.DocumentNumber, ["CekBorclu"] = line.Debtor, ["SenetBorclu"] = line.Debtor, ["CekVade"] = line.Due ?? line.Date, ["Vade"] = line.Due ?? line.Date, ["CekOdemeYeri"] = line.Place, ["SenetOdemeYeri"] = line.Place, ["Banka"] = line.Description };
            await GuardDate(line.Date, ct);
            if (line.PaymentType > 0) await Ref("KooperatifOdemeTipleri", "Id", line.PaymentType, ct);
            var instrument = await CreateInstrument(movement, kind == 7, member, ct);
            await Write("SicilKartTopluFisDetaylari", 0, new Dictionary<string, object> { ["TopluOdemeFisId"] = id, ["Tarih"] = line.Date, ["No"] = line.Number, ["EvrakNo"] = line.DocumentNumber, ["EvrakAsilBorclu"] = line.Debtor, ["Vade"] = line.Due ?? line.Date, ["OdemeYeri"] = line.Place, ["Tutar"] = line.Amount, ["OdemeTipi"] = line.PaymentType, ["Cek"] = kind == 7, [kind == 7 ? "CekId" : "SenetId"] = instrument, ["SirketKodu"] = Current.Company, ["Aciklama"] = line.Description, ["SicilId"] = I(header, "SicilId") }, ct);
        }
        // One summarising movement row carries the whole slip, and RemoveCollection finds it by
        // TopluOdemeFisId. Alacak equals the header total and OdemeSekliTuru is the slip type.
        // OdemeTipi is the last line's payment type, even if that line was skipped, or 0 when
        // there are no lines.
        var document = header.Where(p => DocumentFields.Split(' ').Contains(p.Key)).ToDictionary();
        document["Tutar"] = header["Tutar"]; document["Alacak"] = header["Tutar"]; document["Borc"] = 0m; document["FaizTutari"] = 0m; document["SirketKodu"] = Current.Company; document["OdemeSekliTuru"] = kind; document["TopluOdemeFisId"] = id; document["OdemeTipi"] = allLines.LastOrDefault()?.PaymentType ?? 0; Stamp(document, true, false);
        await Write("SicilKartHareketleri", 0, document, ct);
        // The slip number is consumed only when a new slip is created.
        if (previous == null) await Consume(3, S(header, "No"), ct);
        await Audit("collections", id, header, previous == null ? "Ekle" : "Düzenle", ct);
        return new { id };
    }

    /// <summary>
    /// Lists the current company's movement rows not yet on any slip (TopluOdemeFisId 0). Rows
    /// failing Allowed are skipped without being counted. Rows with a payment kind other than 0, 1,
    /// 3 or 4, and rows whose snapshot throws ErpAccessDeniedException, are counted in
    /// omittedCount.
    /// </summary>
    internal async Task<object> PendingReceipts(CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.SicilKartHareketleri WHERE SirketKodu=@company AND TopluOdemeFisId=0 ORDER BY Id", ct,
            ("@company", Current.Company));
        var lines = new List<Dictionary<string, object>>();
        var omitted = 0;
        foreach (var row in rows)
        {
            if (!Allowed(row, true))
            {
                continue;
            }

            var paymentType = I(row, "OdemeSekliTuru");
            if (paymentType is not (0 or 1 or 3 or 4))
            {
                omitted++;
                continue;
            }

            try
            {
                var snapshot = await Snapshot("movements", I(row, "Id"), ct);
                var fields = "Id SicilId Tarih No Tutar OdemeTipi Aciklama EvrakNo EvrakAsilBorclu Vade OdemeYeri KalemKodu KalemAciklamasi OdemeSekliTuru".Split(' ');
                var line = row.Where(p => fields.Contains(p.Key)).ToDictionary();
                // Tutar reports the Alacak column, No is blanked, and Version comes from the
                // movement's snapshot.
                line["Tutar"] = N(row, "Alacak");
                line["No"] = "";
                line["Version"] = SnapshotVersion(snapshot);
                lines.Add(line);
            }
            catch (ErpAccessDeniedException)
            {
                omitted++;
            }
        }
        return new { lines, omittedCount = omitted };
    }
}
