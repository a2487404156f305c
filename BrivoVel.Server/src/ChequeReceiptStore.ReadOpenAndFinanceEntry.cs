/*
 * Loads a cheque or note bordro together with its lines, cards, movement history, customer ledger
 * rows, split rows, bank movements and attachments, holding update locks and checking company,
 * scope and hidden-document rights on each set of rows. Open builds the endorsement view from that
 * graph. CreateFinanceEntry writes one card, its movement line and its ledger row inside a
 * caller's transaction. The shared tx field holds the borrowed transaction only for the length of
 * CreateFinanceEntry or DemandRecordAccess and is cleared in finally. The other methods handle
 * customer lookup, number previews, audit HTML and posting computation.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    /// <summary>
    /// Every query here uses UPDLOCK,HOLDLOCK, so the rows read stay locked until the surrounding
    /// transaction ends. Callers can therefore validate the graph and write against it without it
    /// changing in between.
    /// </summary>
    async Task<Graph> Read(int id, CancellationToken ct)
    {
        // A missing header, or one from another company, raises the same access exception as a
        // scope failure. SingleOrDefault also throws if more than one row matches.
        var header = (await Rows("SELECT * FROM dbo.CekSenetBordrolari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        DemandType(I(header, "Turu"));
        // && binds tighter than ||, so this reads as "out of scope, or hidden while the user lacks
        // hidden rights".
        if (!Scoped(header) || B(header, "GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
        if (I(header, "CariId") > 0) await Customer(I(header, "CariId"), ct);
        if (I(header, "BankaId") > 0) await Bank(I(header, "BankaId"), ct);
        var lines = await Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE BordroId=@id ORDER BY Id", ct, ("@id", id));
        if (lines.Any(l => S(l, "SirketKodu") != context.Bank.Company || !Scoped(l))) throw new ErpAccessDeniedException();
        // Turu 11 and above selects the note tables (Senetler, SenetParcalama). Lower values
        // select the cheque tables (Cekler, CekParcalama).
        var notes = I(header, "Turu") >= 11;
        // The distinct card ids are serialized once and reused by the card, history and split
        // queries.
        var ids = SqlXmlList.Serialize(lines.Select(l => I(l, "CekSenetId")).Distinct());
        var cards = await Rows($"SELECT * FROM dbo.{(notes ? "Senetler" : "Cekler")} WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) ORDER BY Id", ct, ("@ids", ids));
        // The card query is not filtered by company, so the count check catches any referenced id
        // with no row. For example, lines naming 3 distinct cards but only 2 rows returned leads
        // to denial.
        if (cards.Count != lines.Select(l => I(l, "CekSenetId")).Distinct().Count() || cards.Any(by => S(by, "SirketKodu") != context.Bank.Company || B(by, "GizliBelge") && !context.CanHidden)) throw new ErpAccessDeniedException();
        // Each line's flags must match the header kind: for notes Senet is set and Cek is clear,
        // for cheques the reverse. A line with both flags set fails in either case.
        if (lines.Any(l => notes ? !B(l, "Senet") || B(l, "Cek") : !B(l, "Cek") || B(l, "Senet"))) throw new CardRuleException("Bordro kalemlerinin çek/senet bayrakları uyuşmuyor; kayıt ilişkilerini kontrol edin.");
        // History covers every movement of these cards, not only this bordro's, narrowed by
        // ChequeMovementSql.Predicate with @cheque set to the opposite of notes.
        var history = await Rows($"SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CekSenetId IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND {ChequeMovementSql.Predicate(notes)} ORDER BY Id", ct, ("@ids", ids), ("@cheque", !notes));
        foreach (var c in cards)
        {
            if (!Scoped(c)) throw new ErpAccessDeniedException();
            // Both the giving and the receiving customer of a card are checked. Ids of zero or
            // below are skipped, and an id shared by both is checked once.
            foreach (var p in new[] { I(c, "VerenCariId"), I(c, "VerilenCariId") }.Where(v => v > 0).Distinct()) await Customer(p, ct);
            if (I(c, "TahsileCikilanBankaHesapId") > 0) await Bank(I(c, "TahsileCikilanBankaHesapId"), ct);
        }
        foreach (var c in history)
        {
            if (S(c, "SirketKodu") != context.Bank.Company || !Scoped(c) || B(c, "GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
            if (I(c, "CariId") > 0) await Customer(I(c, "CariId"), ct);
            // A history row's bank is checked only when its SonrakiDurumu is 2 or 3 and it carries
            // a bank id.
            if (I(c, "SonrakiDurumu") is 2 or 3 && I(c, "BankaId") > 0) await Bank(I(c, "BankaId"), ct);
        }
        // Ledger rows of module 6 that point back at this bordro id.
        var movements = await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=6 AND HareketBelgeId=@id ORDER BY ID", ct, ("@id", id));
        if (movements.Any(m => S(m, "SirketKodu") != context.Bank.Company || !Scoped(m))) throw new ErpAccessDeniedException();
        foreach (var c in movements.Select(m => I(m, "CariId")).Distinct()) await Customer(c, ct);
        // Split rows are matched through the split Guid stored on each card, with the customer
        // code and name joined in as code and name.
        var splits = await Rows($"SELECT p.*,c.Kodu code,c.Adi name FROM dbo.{(notes ? "SenetParcalama" : "CekParcalama")} p WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Cariler c ON c.CariId=p.CariId WHERE p.Guid<>N'' AND p.Guid IN(SELECT {(notes ? "SenetParcaGuid" : "CekParcaGuid")} FROM dbo.{(notes ? "Senetler" : "Cekler")} WHERE Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")})) ORDER BY p.Id", ct, ("@ids", ids));
        foreach (var c in splits.Select(s => I(s, "CariId")).Distinct()) await Customer(c, ct);
        // Bank movements are loaded only for types ChequeOperationMode supports. Otherwise the
        // collection is empty and the check below has nothing to reject.
        var bankMovements = ChequeOperationMode.Supported(I(header, "Turu")) ? await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=6 AND HareketBelgeId=@id ORDER BY ID", ct, ("@id", id)) : [];
        if (bankMovements.Any(b => S(b, "SirketKodu") != context.Bank.Company || !Scoped(b))) throw new ErpAccessDeniedException();
        var attachments = await Attachments(id, ct);
        return new(header, lines, cards, movements, history, splits, bankMovements, attachments);
    }

    /// <summary>
    /// A type or customer of zero turns that filter off. The whole read and its checks run inside
    /// Atomic, and operation 1 adds the repayment data.
    /// </summary>
    internal Task<object> Open(int id, int type, int customer, CancellationToken ct, int operation = 0) => Atomic<object>(async () =>
    {
        var graph = await Read(id, ct);
        // Single throws if the header's CekSenetId has no card row in the graph.
        var card = graph.Cards.Single(c => I(c, "Id") == I(graph.Header, "CekSenetId"));
        if (type > 0 && I(graph.Header, "Turu") != type || customer > 0 && I(graph.Header, "CariId") != customer) throw new ErpAccessDeniedException();
        var detail = graph.Lines.Single(l => I(l, "CekSenetId") == I(graph.Header, "CekSenetId"));
        var status = I(detail, "SonrakiDurumu");
        // && binds tighter than ||. The document passes if its status is 6 or 7, or if Turu is 1
        // and the status is 2 or 8, or if operation is 1. Example: Turu 1 with status 8 passes,
        // while Turu 11 with status 8 passes only when operation is 1.
        var pass = status is 6 or 7 || I(graph.Header, "Turu") == 1 && status is 2 or 8 || operation == 1;
        var note = I(graph.Header, "Turu") >= 11;
        var historyPredicate = ChequeMovementSql.CommittedPredicate(note);
        // latest is the last history row in this company and scope. prior is the second-to-last
        // row of the unfiltered history.
        var latest = graph.History.LastOrDefault(h => S(h, "SirketKodu") == context.Bank.Company && Scoped(h));
        var prior = graph.History.Count > 1 ? graph.History[^2] : null;
        // History agrees when the latest row carries the line's status, or, for a passing request,
        // when the row before it does.
        var historyPass = latest is not null && (I(latest, "SonrakiDurumu") == status || pass && prior is not null && I(prior, "SonrakiDurumu") == status);
        if (!pass || !historyPass) throw new CardRuleException("Belge bu belge türü ve işlem için geçerli durumda değil; yalnız PASİF veya ELDE durumdaki belgeler ciroya girebilir.");
        await Customer(I(graph.Header, "CariId"), ct);
        object? repayment = null;
        if (operation == 1)
        {
            // Repayment requires a card with a bank id of at least 1 and EvrakTipi 2 or 3.
            if (I(card, "BankaId") < 1 || I(card, "EvrakTipi") is not (2 or 3)) throw new CardRuleException("İade için banka tahsilat veya ödeme evrakı gerekli.");
            // Reads at most two SabitKodlar rows of class 93 whose UstHesapId is the card's
            // BankaId. The columns are renamed to the response's field names.
            var loans = await Rows($"SELECT TOP(2) UstHesapId hesapKodu,KisaIsim hesapAdi,SinifKodu vadeTipi,VadeTarihi vadeTarihi,Limit kullanilabilirBakiye,OdemeGunu odemePlani,Aktif aktif,SilindiBilgisi silindi,KilitTarihi kilitTarihi,KilitKurulusAdi kilitBanka,TahsilatBallangicGuun dosyaMasrafi,KrediVadeSonu vadeSonu,BakiyeDetay harcamaSubesi,MusteriKodu sozlesmeNo FROM dbo.SabitKodlar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND UstHesapId=@id AND SinifKodu=93", ct, ("@company", context.Bank.Company), ("@id", I(card, "BankaId")));
            var details = await Rows("SELECT TOP(2) HesapTuruId tip,VadeTarihi vade,Tutar tutar,N'TRY' paraCinsi,Kur kur,DosyaNo dosyaNo FROM dbo.SabitKodHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND UstHesapId=@id ORDER BY HesapTuruId", ct, ("@company", context.Bank.Company), ("@id", I(card, "BankaId")));
            // Bank movements of Turu 41 or 42 on the same account, excluding those that belong to
            // this bordro itself.
            var movements = await Rows("SELECT TOP(2) GirisCikisKodu onayDurum,Tarih tarih FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapId=@id AND Turu IN(41,42) AND (HareketModul<>6 OR HareketBelgeId<>@bill) ORDER BY ID", ct, ("@company", context.Bank.Company), ("@id", I(card, "BankaId")), ("@bill", I(graph.Header, "Id")));
            repayment = new { success = true, loans, details, movements };
        }
        var moves = new List<Dictionary<string, object?>>();
        // Candidate card ids: the detail's card first, then the cards of committed history rows.
        // Values of zero or below are dropped and each id is kept once.
        foreach (var id0 in new[] { I(detail, "CekSenetId") }.Concat(graph.History.Where(historyPredicate).Select(h => I(h, "CekSenetId"))).Where(v => v > 0).Distinct())
        {
            // Takes at most one ledger movement per card id and joins its lock row on
            // DuzenlemeDurumu 5 and the Belge key built as "#" + ID + ":" + No. For example, ID 42
            // with No A1 gives "#42:A1".
            var r = await Rows($"SELECT TOP(1) m.*,n.Aciklama marka,l.Guid kilitGuid,l.BolumKodu kilitBolum,l.CariId kilitCari,l.Tutar kilitTutar,l.DovizTuru kilitDovizTuru,l.DovizTutari kilitDovizTutari,l.DovizKuru kilitDovizKuru,l.Vade kilitVade,l.Aciklama kilitAciklama,l.Lock_Version locked FROM dbo.CariHareketleri m WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.NumaraTakip n ON n.NumaraID=m.GSafInventoryNo LEFT JOIN dbo.CariFaturaBelgeKilitleri l ON l.SirketKodu=m.SirketKodu AND l.BolumKodu=m.BolumKodu AND l.CariId=m.CariId AND l.Duzenlemi=m.HareketModul AND l.DuzenlemeDurumu=5 AND l.Belge=CONCAT(N'#',CAST(m.ID AS NVARCHAR(30)),N':',m.No) WHERE m.SirketKodu=@company AND m.HareketModul=6 AND m.Turu IN(61,62,63,64,65,66) AND m.HareketBelgeId=@id", ct, ("@company", context.Bank.Company), ("@id", id0));
            // Cards with no matching movement are skipped, so moves can be shorter than the
            // candidate list.
            if (r.Count == 1) moves.Add(r[0]);
        }
        // The Guid argument is evaluated before the query runs. A card whose FaturaBelgesiGUID is
        // not a Guid is denied at once, and a module 12 invoice with its DuzenlemeDurumu 8 lock
        // row is read otherwise.
        var invoiceLocks = await Rows("SELECT TOP(1) m.HareketModul modul,m.Turu turu,m.No faturaNo,m.Tarih tarih,m.Tutar toplam,m.CariId cariId,c.Kodu cariKodu,c.Adi cariAdi,p.Kodu projeKodu,m.DovizTuru dovizTuru,m.BolumKodu bolum,l.Guid guid,l.BolumKodu kilitBolum,l.CariId kilitCari,l.Tutar kilitTutar,l.DovizTuru kilitDovizTuru,l.DovizTutari kilitDovizTutari,l.DovizKuru kilitDovizKuru,l.Aciklama aciklama,l.Lock_Version locked FROM dbo.Cari_Hareketler m WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Cariler c ON c.CariId=m.CariId LEFT JOIN dbo.ProjeKodlari p ON p.Id=m.ProjeId LEFT JOIN dbo.CariFaturaBelgeKilitleri l ON l.SirketKodu=m.SirketKodu AND l.BolumKodu=m.BolumKodu AND l.CariId=m.CariId AND l.Duzenlemi=m.HareketModul AND l.DuzenlemeDurumu=8 AND l.Belge=CONCAT(N'#',CAST(m.ID AS NVARCHAR(30)),N':',m.No) WHERE m.SirketKodu=@company AND m.HareketModul=12 AND m.Guid=CONVERT(uniqueidentifier,@guid)", ct, ("@company", context.Bank.Company), ("@guid", card.GetValueOrDefault("FaturaBelgesiGUID") is Guid value ? value : throw new ErpAccessDeniedException()));
        // Exactly one linked invoice must exist, otherwise access is denied.
        if (invoiceLocks.Count != 1) throw new ErpAccessDeniedException();
        // All moves except the last become openingSplits. The last move whose customer is the
        // header's customer becomes split. Columns starting with "kilit" are removed from each
        // move and reported through Access instead. Split rows are paired with a move by customer,
        // TahsilEvrakTuru against HareketBelgeId, amount and currency fields.
        return new { success = true, graph.Header, user = context.Bank.UserName, lines = new object[] { new { graph.Header, detail, card, history = graph.History.Where(historyPredicate).LastOrDefault(h => I(h, "CekSenetId") == I(detail, "CekSenetId")), positions = graph.History.Where(h => historyPredicate(h) && Scoped(h)).Select(h => new { h, card = graph.Cards.Single(c => I(c, "Id") == I(h, "CekSenetId")), locked = Access(h) }), openingSplits = moves.SkipLast(1).Select(m => new { move = m.Where(p => !p.Key.StartsWith("kilit", StringComparison.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value), splits = graph.Splits.Where(s => I(s, "CariId") == I(m, "CariId") && I(s, "TahsilEvrakTuru") == I(m, "HareketBelgeId") && I(s, "Tutar") == I(m, "Tutar") && I(s, "DovizTuru") == I(m, "DovizTuru") && I(s, "DovizTutari") == I(m, "DovizTutari") && I(s, "DovizKuru") == I(m, "DovizKuru")), locked = Access(m) }), split = moves.LastOrDefault(m => I(m, "CariId") == I(graph.Header, "CariId")) is { } x ? new { move = x.Where(p => !p.Key.StartsWith("kilit", StringComparison.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value), splits = graph.Splits.Where(s => I(s, "CariId") == I(x, "CariId") && I(s, "TahsilEvrakTuru") == I(x, "HareketBelgeId") && I(s, "Tutar") == I(x, "Tutar") && I(s, "DovizTuru") == I(x, "DovizTuru") && I(s, "DovizTutari") == I(x, "DovizTutari") && I(s, "DovizKuru") == I(x, "DovizKuru")), locked = Access(x) } : null, invoice = invoiceLocks[0], invoiceLocked = Access(invoiceLocks[0]), bankMovements = graph.Banks.Select(row => new { row, locked = Access(row, "GizliBelge") }), attachments = graph.Documents, repayment } } };
    }, ct);

    /// <summary>
    /// Passes the company, the access rules and the search text straight to CustomerLookupReader.
    /// </summary>
    internal async Task<object> Lookup(string search, CancellationToken ct) => new ApiResponse<List<Dictionary<string, object?>>>(await CustomerLookupReader.Read(connection, context.Bank.Company, context.Bank.Access, search, timeout, ct));

    internal async Task<object> Numbers(int type, string department, CancellationToken ct)
    {
        DemandType(type);
        // The type must be supported by the receipt or operation mode. The department must be
        // granted unless access is unrestricted.
        if ((!ChequeReceiptMode.Supported(type) && !ChequeOperationMode.Supported(type)) || !context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        // Runs outside any transaction (null) for module 6 and the requested type.
        return new ApiResponse<ErpNumberOption[]>(await ErpNumbering.Read(connection, null, new(context.Bank.Company, context.Bank.UserId, department, 6, type), ct));
    }

    /// <summary>
    /// Reads the table schema and, for generated writes, applies the decimal conversion before
    /// validating. An id of 0 validates as an insert. Returns the key the writer reports.
    /// </summary>
    async Task<int> Write(string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct, bool generated = false)
    {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        if (generated) values = SqlErpDecimalConversion.Generated(schema, values);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }

    internal async Task<object> CreateFinanceEntry(FinanceEntryRequest input, FinanceEntryLine line, SqlTransaction parent, CancellationToken ct)
    {
        // The transaction is borrowed, not owned: it is never committed or rolled back here, and
        // finally only clears the field. A second concurrent use is refused.
        if (tx is not null) throw new InvalidOperationException("İşlem zaten açık.");
        tx = parent;
        try {
        var customer = await Customer(line.CustomerId, ct);
        // Only an explicit false in Aktif blocks the entry; a missing or non-bool value passes.
        if (customer.GetValueOrDefault("Aktif") is bool active && !active) throw new ArgumentException("Pasif cariyle işlem yapılamaz.");
        if (input.Hidden && !context.CanHidden || !context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        // Any lock period for module 6 or for all modules (-1) that covers the line date stops the
        // entry.
        if ((await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,6) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", context.Bank.Company), ("@date", line.Date))).Count > 0) throw new CardRuleException("Çek/senet işlem tarihi kilitli.");
        // Table and key names come from this fixed tuple list. The line's salesperson overrides
        // the input's, and a value of zero or below skips the existence check.
        foreach (var (table, key, value) in new[] { ("ProjeKodlari", "Id", input.ProjectId), ("Plasiyer", "PlasiyerId", line.SalespersonId > 0 ? line.SalespersonId : input.SalespersonId) })
            if (value > 0 && (await Rows($"SELECT [{key}] FROM dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", value), ("@company", context.Bank.Company))).Count != 1) throw new ErpAccessDeniedException();
        var note = line.Kind == "note";
        var operation = note ? 11 : 1;
        var number = line.Number;
        ErpNumberOption? numbering = null;
        // A blank number takes the first standard numbering preview for operation 1 (cheque) or 11
        // (note). numbering is kept so that exact number is consumed after the writes.
        if (string.IsNullOrWhiteSpace(number))
        {
            numbering = (await ErpNumbering.Read(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.Department, 6, operation), ct, true)).FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrWhiteSpace(n.Preview)) ?? throw new CardRuleException("Çek/senet giriş numara şablonu tanımlı değil.");
            number = numbering.Preview;
        }
        // Rejects a number already used by a ledger row of Turu 61 (cheque) or 65 (note) in this
        // company.
        if ((await Rows("SELECT TOP(1) ID FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=6 AND Turu=@type AND No=@no", ct, ("@company", context.Bank.Company), ("@type", note ? 65 : 61), ("@no", number))).Count > 0) throw new CardRuleException("Bu numarada çek/senet giriş hareketi var.");
        // The card numbering code is 21 for cheques and 23 for notes, plus 4 for hidden documents.
        // For example, a hidden note uses 27.
        var masterNumbers = await ErpNumbering.Read(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.Department, 6, (note ? 23 : 21) + (input.Hidden ? 4 : 0)), ct, true);
        var cardNumber = masterNumbers.FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrWhiteSpace(n.Preview)) ?? throw new CardRuleException("Çek/senet kartı numara şablonu tanımlı değil.");
        var label = WebAppAudit.UserLabel(context.Bank.UserName);
        var salesperson = line.SalespersonId > 0 ? line.SalespersonId : input.SalespersonId;
        // BorcluAdi falls back to the customer's name when no debtor is given, and Ciro is true
        // only when one is. Currency is fixed at 1 with rate 1.
        var card = new Dictionary<string, object?> { ["No"] = cardNumber.Preview, ["SirketKodu"] = context.Bank.Company, ["Tur"] = (short)1, ["Durumu"] = (short)0, ["VerenCariId"] = line.CustomerId, ["Tutar"] = line.Amount, ["DovizTutari"] = line.Amount, ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["Vade"] = line.Due, ["SeriNo"] = line.DocumentSerial, ["BorcluAdi"] = string.IsNullOrWhiteSpace(line.Debtor) ? S(customer, "Adi") : line.Debtor, ["OdemeYeri"] = line.PaymentPlace, ["Ozelkod"] = input.SpecialCode, ["Aciklama"] = line.Description, ["ProjeId"] = input.ProjectId, ["Ciro"] = !string.IsNullOrWhiteSpace(line.Debtor), ["GizliBelge"] = input.Hidden, ["EkleyenKullaniciId"] = context.Bank.UserId, ["EkleyenKullaniciAdiSoyadi"] = label, ["EklemeZamani"] = DateTime.Now };
        if (!note)
        {
            card["Banka"] = line.Description;
            card["SabitGirisTarihi"] = line.Date;
        }
        // The order matters: the card insert yields the id the movement line references, and that
        // line's id becomes the ledger row's HareketBelgeId.
        var id = await Write(note ? "Senetler" : "Cekler", "Id", 0, card, ct, true);
        var detailId = await Write("CekSenetHareketleri", "Id", 0, new Dictionary<string, object?> { ["CekSenetId"] = id, ["CekSenetTuru"] = 1, ["Cek"] = !note, ["Senet"] = note, ["SonrakiDurumu"] = (short)0, ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["Tarih"] = line.Date, ["CariId"] = line.CustomerId, ["PlasiyerId"] = salesperson, ["ProjeId"] = input.ProjectId, ["Tutar"] = line.Amount, ["DovizTutari"] = line.Amount, ["DovizTuru"] = 1, ["BorcluAdi"] = card["BorcluAdi"], ["Aciklama"] = line.Description }, ct);
        // The full amount is booked as credit (Alacak) with zero debit and left fully open in
        // AcikTutar.
        await Write("CariHareketleri", "ID", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Bank.Company, ["BolumKodu"] = input.Department, ["CariId"] = line.CustomerId, ["HareketModul"] = 6, ["HareketBelgeId"] = detailId, ["Turu"] = (short)(note ? 65 : 61), ["GirisCikisKodu"] = (short)1, ["No"] = number, ["BelgeNo"] = input.DocumentNumber, ["BelgeOzelKodu"] = input.SpecialCode, ["Tarih"] = line.Date, ["Vade"] = line.Due, ["Tutar"] = line.Amount, ["Borc"] = 0m, ["Alacak"] = line.Amount, ["AcikTutar"] = line.Amount, ["DovizTuru"] = 1, ["DovizTutar"] = line.Amount, ["DovizKuru"] = 1m, ["ProjeId"] = input.ProjectId, ["PlasiyerId"] = salesperson, ["GizliBelge"] = input.Hidden, ["Aciklama"] = (note ? "Senet Girişi " : "Çek Girişi ") + line.Description, ["AmbarId"] = -1, ["KayitTarihi"] = DateTime.Now, ["KaydedenKullanici"] = label }, ct, true);
        // Numbers are consumed only after all three writes succeed, inside the same borrowed
        // transaction.
        await ErpNumbering.Consume(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.Department, 6, (note ? 23 : 21) + (input.Hidden ? 4 : 0)), cardNumber.Mode, cardNumber.Id, cardNumber.Preview, ct);
        if (numbering is not null) await ErpNumbering.Consume(connection, tx, new(context.Bank.Company, context.Bank.UserId, input.Department, 6, operation), numbering.Mode, numbering.Id, number, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, context.Bank.Company, context.Bank.UserId, context.Bank.UserName, 6, note ? 1 : 0, id, "Toplu tahsilat " + (note ? "senet" : "çek"), true, ct);
        return new { type = line.Kind, id, number };
        } finally { tx = null; }
    }

    /// <summary>
    /// Runs Read under the caller's transaction only for its checks and locks. The graph is
    /// discarded and the field is cleared afterwards.
    /// </summary>
    internal async Task DemandRecordAccess(int id, SqlTransaction transaction, CancellationToken ct)
    {
        if (tx is not null) throw new InvalidOperationException("Bordro doğrulaması zaten bir transaction içinde.");
        tx = transaction;
        try { await Read(id, ct); }
        finally { tx = null; }
    }

    /// <summary>
    /// Each line is merged into a copy of its card with the Resim column removed and the line's
    /// fields prefixed "Hareket.". The two name lists choose the header and line fields shown in
    /// the audit HTML.
    /// </summary>
    byte[] PreviousHtml(Graph graph) => BrivoVel.Application.RecordAuditHtml.Create(TypeName(I(graph.Header, "Turu")) + " · " + S(graph.Header, "No"), graph.Header, graph.Lines.Select(line => { var value = new Dictionary<string, object?>(graph.Cards.Single(c => I(c, "Id") == I(line, "CekSenetId"))); value.Remove("Resim"); foreach (var pair in line) value["Hareket." + pair.Key] = pair.Value; return value; }).ToArray(), context.Bank.Company, WebAppAudit.UserLabel(context.Bank.UserName), ["No", "Tarih", "Turu", "IslemBordroTuru", "BolumKodu", "CariId", "BankaId", "Tutar", "BordroOrtVade", "CariOrtVade", "ValorGun", "ValorTutar", "BelgeNo", "Ozelkod", "Aciklama"], ["No", "SeriNo", "Vade", "Tutar", "DovizTuru", "DovizTutari", "DovizKuru", "BorcluAdi", "Banka", "ProjeId", "Aciklama"], true);

    async Task<ChequeReceiptPosting[]> Postings(ChequeReceiptInput input, CancellationToken ct)
    {
        var rates = new Dictionary<int, decimal>();
        // Rates are fetched only for types above 10 when the context is not detailed. Each
        // currency other than 1 that has a rate of zero or below is fetched once, dated to the
        // input date.
        if (input.Type > 10 && !context.Detailed)
        {
            foreach (var currency in input.Lines.Where(line => line.CurrencyId > 1 && line.Rate <= 0).Select(line => line.CurrencyId).Distinct())
                rates[currency] = (await ErpCurrencyRateReader.Read(connection, tx, context.Bank.Company, currency, input.Date, true, 10, timeout, ct)).Value;
        }
        // Currencies missing from rates are left to ChequeReceiptRules.Postings.
        return ChequeReceiptRules.Postings(input, context.Detailed, rates);
    }
}
