/*
 * Serves the ERP calendar over one SqlConnection: it lists and edits DigerOdemeVeAlacaklar rows,
 * adds and deletes Ajanda notes, and builds a read-only calendar feed from many financial tables.
 * Each operation opens a serializable transaction on the shared connection, gets company filters
 * from PaymentPlanningStore.Scope, runs its SQL through PaymentPlanningStore.Rows and commits at
 * the end. If an exception is thrown, the using block disposes the uncommitted transaction, which
 * rolls it back. Writes first reject a request whose Scope differs from context.Scope. They then
 * compare the client's version string with CardRecordValues.Version of the locked rows, so an edit
 * based on a stale list fails with 409.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Globalization;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class ErpCalendarStore
{
    /// <summary>
    /// All SQL here runs on this connection inside transactions begun by this class, so it must be
    /// open and have no other transaction pending.
    /// </summary>
    private Microsoft.Data.SqlClient.SqlConnection connection;
    private int timeout;
    private PaymentPlanningContext context;

    /// <summary>
    /// Built from the same connection, timeout and context, so its Scope filters and Rows queries
    /// join the transaction passed to them.
    /// </summary>
    private readonly PaymentPlanningStore shared;
    public ErpCalendarStore(
        Microsoft.Data.SqlClient.SqlConnection c,
        int timeout,
        PaymentPlanningContext context)
    {
        connection = c;
        this.timeout = timeout;
        this.context = context;
        shared = new PaymentPlanningStore(connection, this.timeout, this.context);
    }
    /// <summary>
    /// Returns every scoped row with its own version, one aggregate version for the whole list, the
    /// currency lookup list and the caller's scope, all read in one serializable transaction.
    /// </summary>
    internal async Task<object> OtherList(CancellationToken ct)
    {
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var where = await shared.Scope(tx)
            .Where("DigerOdemeVeAlacaklar", "x", ct, false);
        // The scope filter is a SQL fragment joined into the text; only the fragment comes from
        // Scope, not from the request.
        var rows = await shared.Rows(tx, "SELECT x.* FROM dbo.DigerOdemeVeAlacaklar x WHERE " + where + " ORDER BY x.Id", ct);
        var currencies = await shared.Rows(
            tx,
            "SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru",
            ct);
        await tx.CommitAsync(ct);
        // The aggregate version must be sent back unchanged for the bulk action in Other, which
        // compares it with OtherVersion over the same scoped rows.
        return new
        {
            records = rows.Select(r => PaymentPlanningStore.Exact(new Dictionary<string, object?>(r)
            {
                ["version"] = CardRecordValues.Version(r)
            })), version = OtherVersion(rows), currencies,
            company = context.Scope
        };
    }
    /// <summary>
    /// Joins the per-row versions with '|' in Id order and versions that string as one field, so
    /// the result does not depend on query order. For example, rows with Id 5 and 2 become "v2|v5",
    /// and any edited, added or removed row changes the input.
    /// </summary>
    private static string OtherVersion(List<Dictionary<string, object?>> rows)
    {
        return CardRecordValues.Version(new Dictionary<string, object?>
        {
            ["records"] = string.Join('|', rows.OrderBy(r => r["Id"]).Select(CardRecordValues.Version))
        });
    }
    /// <summary>
    /// Handles three paths: "add" inserts one row per input line, "delete" removes the single row
    /// input.Id, and any other action deletes every scoped row. Deletes are guarded by a version
    /// check.
    /// </summary>
    internal async Task<object> Other(ErpCalendarOtherCommand input, CancellationToken ct)
    {
        // Validation and the scope check run before a transaction is opened, so invalid input
        // takes no locks.
        ErpCalendarRules.Validate(input);
        if (input.Scope != context.Scope)
            throw new CardRuleException("Kullanıcı/şirket değişti. Formu yeniden açın.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var where = await shared.Scope(tx).Where("DigerOdemeVeAlacaklar", "x", ct, false);
        var id = input.Id;
        if (input.Action == "add")
        {
            // The table schema is read once and reused to validate every line of the request.
            var schema = await SqlRecordSchema.Read(connection, tx, "DigerOdemeVeAlacaklar", timeout, ct);
            // HOLDLOCK keeps the currency set fixed until commit, so a currency that passes the
            // check below cannot be removed before the insert.
            var currencies = await shared.Rows(tx, "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK)", ct);
            foreach (var line in input.Lines)
            {
                // N turns a missing or null DovizTuru into 0, so the line's currency must match a
                // real stored value.
                if (!currencies.Any(r => N(r, "DovizTuru") == line.Currency))
                    throw new ArgumentException("Döviz türü bulunamadı.");
                // Tarih, StartDate and EndDate all get the line date, so each inserted entry
                // covers a single day and is stored with AllDay true.
                var values = new Dictionary<string, object?>
                {
                    ["Tarih"] = line.Date,
                    ["StartDate"] = line.Date,
                    ["EndDate"] = line.Date,
                    ["Odeme"] = line.Outgoing,
                    ["Alacak"] = line.Incoming,
                    ["Grup"] = line.Group ?? "",
                    ["Aciklama"] = line.Description ?? "",
                    ["DovizTuru"] = line.Currency,
                    ["DovizKuru"] = line.Rate,
                    ["SirketKodu"] = context.Company,
                    ["Subject"] = line.Description + (line.Incoming > 0 ? " Tahsilatı Tutar: " : " Ödemesi Tutar: ") +
                        (line.Incoming > 0 ? line.Incoming : line.Outgoing).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
                    ["Label"] = line.Incoming > 0 ? 3 : 1,
                    ["Status"] = 0,
                    ["AllDay"] = true,
                    ["Type"] = 0,
                    ["TimeZoneId"] = "GTB Standard Time"
                };
                SqlRecordSchema.Validate(schema, values, true);
                // id is overwritten on each loop, so the method returns the Id of the last
                // inserted line.
                id = await SqlRecordWriter.Write(connection, tx, "DigerOdemeVeAlacaklar", "Id", 0, values, timeout, ct);
                await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName,
                    0, 0, id, "ERP Takvimi diğer ödeme/alacak ekle", true, ct);
            }
        }
        else
        {
            // UPDLOCK and HOLDLOCK keep the selected rows locked until commit, so no other writer
            // can change them between the version check and the deletes.
            var old = await shared.Rows(tx,
                "SELECT x.* FROM dbo.DigerOdemeVeAlacaklar x WITH(UPDLOCK,HOLDLOCK) WHERE " + where +
                (input.Action == "delete" ? " AND x.Id=@id" : "") + " ORDER BY x.Id", ct,
                ("@id", input.Id));
            // A delete must match exactly one row inside the caller's scope; zero matches,
            // including an Id from another company, are reported as access denied.
            if (input.Action == "delete" && old.Count != 1) throw new ErpAccessDeniedException();
            // A single delete is checked against that row's own version. The bulk path is checked
            // against OtherVersion over every scoped row, so any change to the list invalidates
            // it.
            var expected = input.Action == "delete" ? CardRecordValues.Version(old.Single()) : OtherVersion(old);
            if (input.Version != expected) throw new CardRuleException("Kayıtlar değişti. Yenileyip tekrar deneyin.", 409);
            foreach (var row in old)
            {
                // After the loop, id holds the last deleted Id. If the bulk path found no rows, id
                // keeps input.Id.
                id = (int)N(row, "Id");
                // The currency code is looked up per row only to label the logged amounts. A null
                // DovizTuru is looked up as 1, and a missing match falls back to "TRY".
                var code = await shared.Rows(tx,
                    "SELECT MerkezBankasıKodu Code FROM dbo.Dovizturleri WHERE DovizTuru=@currency", ct,
                    ("@currency", row.GetValueOrDefault("DovizTuru") ?? 1));
                var currencyName = code.FirstOrDefault()?.GetValueOrDefault("Code") ?? "TRY";
                await shared.Rows(tx, "DELETE dbo.DigerOdemeVeAlacaklar WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id));
                // The log receives the deleted row's values, read before the DELETE, so the record
                // of what was removed survives.
                await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, id,
                    "Diğer ödeme/alacak sil", false, ct, true, null, ErpBusinessLog.Fields(
                        ("Tarih", row.GetValueOrDefault("Tarih")), ("Grup", row.GetValueOrDefault("Grup")),
                        ("Ödeme (" + currencyName + ")", row.GetValueOrDefault("Odeme")),
                        ("Alacak (" + currencyName + ")", row.GetValueOrDefault("Alacak")),
                        ("Açıklama", row.GetValueOrDefault("Aciklama"))));
            }
        }
        await tx.CommitAsync(ct);
        return new { id };
    }
    /// <summary>
    /// Missing keys and DB nulls read as 0. A non-numeric value makes Convert throw instead of
    /// being skipped.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string k)
        => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0);
    /// <summary>
    /// Missing keys and nulls become an empty string, so the text concatenations below never see
    /// null.
    /// </summary>
    private static string S(Dictionary<string, object?> r, string k)
        => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    /// <summary>
    /// Returns null for a missing key or DB null and otherwise converts, so Add can drop rows that
    /// have no usable start.
    /// </summary>
    private static DateTime? D(Dictionary<string, object?> r, string k)
        => r.GetValueOrDefault(k) is null ? null : Convert.ToDateTime(r[k]);
    /// <summary>
    /// Collects calendar entries from each source enabled in input.Options. It reads every source
    /// in one serializable transaction so all sources come from the same moment, and returns them
    /// sorted by start and then by the composite id.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(ErpCalendarRequest input, DateTime today, CancellationToken ct)
    {
        ErpCalendarRules.Validate(input);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var scope = shared.Scope(tx);
        var result = new List<Dictionary<string, object?>>();
        var o = input.Options;
        // Latest AlisKuru per currency for the company, defaulting to 1. It is loaded only when a
        // source that converts or labels currencies is enabled.
        var rates = o.Financial || o.Planned || o.Dbs || o.Other ? await Rows("SELECT d.DovizTuru,d.MerkezBankasıKodu,COALESCE((SELECT TOP(1) k.AlisKuru FROM dbo.DovizKurlari k WHERE k.DovizTuru=d.DovizTuru AND k.SirketKodu=@company ORDER BY k.Tarih DESC),1) Rate FROM dbo.Dovizturleri d") : new List<Dictionary<string, object?>>();

        if (o.Other)
        {
            // Overlap test: a row is kept when it starts before the day after To and its end, or
            // its start if there is no end, falls on or after From.
            foreach (var r in await Rows("SELECT x.* FROM dbo.DigerOdemeVeAlacaklar x WHERE {x} AND x.StartDate<@until AND COALESCE(x.EndDate,x.StartDate)>=@from", ("DigerOdemeVeAlacaklar", "x", false)))
            {
                // One recurring or non-zero Type row in the range fails the whole read with 409
                // instead of being left out silently.
                if (N(r, "Type") != 0 || !string.IsNullOrWhiteSpace(S(r, "RecurrenceInfo")))
                    throw new CardRuleException("Tekrarlayan diğer ödeme/alacak kaydı bu aralıkta bulunuyor. Bu kayıt türünün takvim aktarımı henüz desteklenmiyor; Diğer Ödeme ve Alacaklar filtresini kapatın.", 409);
                Add(r, "other", (int)N(r, "Id"), D(r, "StartDate"), D(r, "EndDate"), S(r, "Subject"), S(r, "Aciklama"),
                    N(r, "Alacak"), N(r, "Odeme"), r.GetValueOrDefault("AllDay") is true, Currency(N(r, "DovizTuru")).Code);
            }
        }
        if (o.Financial)
        {
            foreach (var table in new[] { "Cekler", "Senetler" })
            {
                // Both Vade bounds apply, so a due date must be no earlier than seven days before
                // today as well as inside the range.
                foreach (var r in await Rows(
                    "SELECT x.* FROM dbo." + table + " x WHERE {x} AND x.Vade>=@baseline AND x.Vade>=@from AND x.Vade<@until AND ((x.Tur=1 AND x.Durumu<8 AND x.Durumu<>1) OR (x.Tur=2 AND x.Durumu<4))", (table, "x", false)))
                {
                    // Tur 1 marks a customer document shown as incoming; any other Tur value is
                    // treated as own and shown as outgoing.
                    var customer = N(r, "Tur") == 1;
                    var kind = table == "Cekler" ? customer ? "customer-cheque" : "own-cheque" : customer ? "customer-note" : "own-note";
                    var label = (customer ? "Müşteri " : "Borç ") + (table == "Cekler" ? "çeki" : "senedi") + " · " + S(r, "No") + " · " + S(r, "BorcluAdi");
                    Add(r, kind, (int)N(r, "Id"), D(r, "Vade"), D(r, "Vade"), Money(N(r, "Tutar"), "TRY", label), S(r, "Aciklama"),
                        customer ? N(r, "Tutar") : 0, customer ? 0 : N(r, "Tutar"), true);
                }
            }
            foreach (var r in await Rows(
                "SELECT p.*,k.Aciklama KrediAdi,k.DovizTuru FROM dbo.KrediOdemePlani p JOIN dbo.Kredi k ON k.Id=p.KrediId WHERE {p} AND {k} AND p.Vade>=@from AND p.Vade<@until", ("KrediOdemePlani", "p", false), ("Kredi", "k", false)))
            {
                var c = Currency(N(r, "DovizTuru"));
                // The subject shows the installment in its own currency, but outgoing is converted
                // by the latest rate. For example, 1000 at rate 30 gives outgoing 30000, while the
                // entry's currency stays the default TRY.
                Add(r, "loan", (int)N(r, "Id"), D(r, "Vade"), D(r, "Vade"), Money(N(r, "TaksitTutari"), c.Code, "Kredi · " + S(r, "KrediAdi")), S(r, "Aciklama"),
                    0, N(r, "TaksitTutari") * c.Rate, true);
            }
            foreach (var r in await Rows(
                "SELECT p.*,COALESCE(p.DovizTuru,a.DovizTuru) CurrencyId,a.No,a.Aciklama AkreditifAdi FROM dbo.AkreditifOdemePlani p JOIN dbo.Akreditifler a ON a.Id=p.AkreditifId WHERE {p} AND {a} AND a.Durumu IN(1,2) AND p.Vade>=@baseline AND p.Vade>=@from AND p.Vade<@until AND COALESCE(p.TaksitTutari,0)>COALESCE(p.OdenenTutar,0)", ("AkreditifOdemePlani", "p", false), ("Akreditifler", "a", false)))
            {
                var c = Currency(N(r, "CurrencyId"));
                // The query already ensures TaksitTutari exceeds OdenenTutar, so only the unpaid,
                // positive remainder is shown and converted.
                var amount = N(r, "TaksitTutari") - N(r, "OdenenTutar");
                Add(r, "credit", (int)N(r, "Id"), D(r, "Vade"), D(r, "Vade"), Money(amount, c.Code, "Akreditif · " + S(r, "No") + " · " + S(r, "AkreditifAdi")), S(r, "Aciklama"),
                    0, amount * c.Rate, true);
            }
            // For each card, it projects twelve monthly statement cuts starting at the current
            // month. The spending window begins one month before today and is then chained from
            // cut to cut.
            foreach (var r in await Rows("SELECT k.* FROM dbo.KrediKartlari k WHERE {k}", ("KrediKartlari", "k", false)))
            {
                var previousCut = today.AddMonths(-1).Date;
                for (var offset = 0; offset < 12; offset++)
                {
                    var raw = today.AddMonths(offset);
                    var cutDay = r.GetValueOrDefault("HesapKesimGunu");
                    var cut = ErpCalendarRules.CardCut(raw, cutDay is null ? null : Convert.ToInt32(cutDay));
                    var due = cut.AddDays((int)N(r, "OdemeHesapKesimGunSayisi"));
                    // The due date, which is the cut plus the card's day count, must fall inside
                    // From..To inclusive. Cuts whose due date is out of range still advance
                    // previousCut.
                    if (due.Date >= input.From.Date && due.Date <= input.To.Date)
                    {
                        // This calls shared.Rows directly because the local Rows helper binds only
                        // its fixed date and user parameters, not @card, @previous or @cut.
                        var rows = await shared.Rows(tx,
                            "SELECT COALESCE(SUM(d.Tutar),0) Amount FROM dbo.KrediKartHarcamaDetay d WHERE d.KrediKartId=@card AND ISNULL(d.Odendi,0)=0 AND d.Vade>=@previous AND d.Vade<@cut", ct,
                            ("@card", N(r, "Id")), ("@previous", previousCut), ("@cut", cut));
                        var amount = N(rows.Single(), "Amount");
                        // Sums unpaid spending due from previousCut up to the cut, excluding the
                        // cut itself. A month with nothing owed produces no entry.
                        if (amount > 0) Add(r, "card", (int)N(r, "Id"), due, due, Money(amount, "TRY", "Firma kredi kartı · " + S(r, "KartAdi")), "Hesap kesimi: " + cut.ToString("dd.MM.yyyy"), 0, amount, true);
                    }
                    previousCut = cut;
                }
            }
            var pos = await Rows(
                "SELECT h.ID,h.BlokeCozulmeZamani,h.Tutar,h.Aciklama,b.HesapAdi,c.Adi CariAdi FROM dbo.BankaHareketleri h JOIN dbo.Bolumler d ON d.BolumKodu=h.BolumKodu AND d.SirketKodu=h.SirketKodu LEFT JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company WHERE {h} AND h.BlokeCozulmeZamani>@baseline AND h.BlokeCozulmeZamani>=@from AND h.BlokeCozulmeZamani<@until", ("BankaHareketleri", "h", false));
            // When grouped, POS rows sharing a release date and account name become one entry. For
            // example, 100, 200 and 50 on one day give 350 with "3 kayıt", using the first row's
            // ID.
            if (o.Grouped)
                foreach (var g in pos.GroupBy(r => (D(r, "BlokeCozulmeZamani")!.Value.Date, S(r, "HesapAdi"))))
                {
                    var sum = g.Sum(r => N(r, "Tutar"));
                    Add(g.First(), "pos", (int)N(g.First(), "ID"), g.Key.Date, g.Key.Date, Money(sum, "TRY", "Hesaba geçecek POS · " + g.Key.Item2), g.Count() + " kayıt", sum, 0, true);
                }
            else
                foreach (var r in pos) Add(r, "pos", (int)N(r, "ID"), D(r, "BlokeCozulmeZamani"), D(r, "BlokeCozulmeZamani"), Money(N(r, "Tutar"), "TRY", "Hesaba geçecek POS · " + S(r, "HesapAdi")), S(r, "CariAdi") + " · " + S(r, "Aciklama"), N(r, "Tutar"), 0, true);
        }
        if (o.Dbs)
            foreach (var r in await Rows("SELECT x.*,k.Aciklama TanimAdi,c.Adi CariAdi FROM dbo.BankaDbsKayitlari x JOIN dbo.BankaDbsTanimlari k ON k.Id=x.TanimId LEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=@company WHERE {k} AND {x} AND ISNULL(x.Kapandi,0)=0 AND x.VadeTarihi>=@from AND x.VadeTarihi<@until", ("BankaDbsTanimlari", "k", false), ("BankaDbsKayitlari", "x", true)))
            {
                // Only Turu 2 is outgoing. Every other value, including a missing one read as 0,
                // is shown as incoming.
                var incoming = N(r, "Turu") != 2;
                var c = Currency(N(r, "DovizTuru"));
                Add(r, "dbs", (int)N(r, "Id"), D(r, "VadeTarihi"), D(r, "VadeTarihi"), Money(N(r, "DovizTutar"), c.Code, "DBS · " + S(r, "CariAdi") + " · " + S(r, "BelgeNo")), S(r, "TanimAdi"),
                    incoming ? N(r, "DovizTutar") : 0, incoming ? 0 : N(r, "DovizTutar"), true, c.Code);
            }
        if (o.Planned)
        {
            foreach (var r in await Rows(
                "SELECT h.*,c.Adi CariAdi,(SELECT COALESCE(SUM(COALESCE(z.Borc,0)-COALESCE(z.Alacak,0)),0) FROM dbo.CariHareketleri z WHERE z.CariId=h.CariId AND z.SirketKodu=@company) Balance FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company WHERE {h} AND h.OdemePlanlandi=1 AND (h.AcikTutar IS NULL OR h.AcikTutar>0) AND h.Turu<>92 AND h.OdemePlanlananTarih>=@from AND h.OdemePlanlananTarih<@until AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.BelgeId=h.HareketBelgeId AND b.SirketKodu=@company AND b.Odendi=1)", ("CariHareketleri", "h", false)))
            {
                var remaining = N(r, "Tutar");
                var registered = r.GetValueOrDefault("AcikTutar");
                // PlannedAmount derives the amount from Tutar, the nullable AcikTutar, Borc and
                // the account Balance computed by the subquery. Results of zero or less are
                // skipped.
                var amount = ErpCalendarRules.PlannedAmount(remaining, registered is null ? null : Convert.ToDecimal(registered), N(r, "Borc"), N(r, "Balance"));
                if (amount <= 0) continue;
                var incoming = N(r, "Borc") > 0;
                Add(r, "planned", (int)N(r, "ID"), D(r, "OdemePlanlananTarih"), D(r, "OdemePlanlananTarih"), Money(amount, "TRY", (incoming ? "Tahsilat" : "Ödeme") + " planı · " + S(r, "CariAdi") + " · " + S(r, "No")), S(r, "Aciklama"), incoming ? amount : 0, incoming ? 0 : amount, true);
            }
            foreach (var r in await Rows(
                "SELECT p.*,f.Aciklama FisAciklama,c.Adi CariAdi FROM dbo.PlanliOdemeDetayi p JOIN dbo.PlanliOdemeFisi f ON f.Id=p.PlanliOdemeFisId LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE {f} AND {p} AND p.Vade>=@baseline AND p.Vade>=@from AND p.Vade<@until",
                ("PlanliOdemeFisi", "f", false), ("PlanliOdemeDetayi", "p", true)))
            {
                var c = Currency(N(r, "DovizTuru"));
                // The subject shows DovizTutar for foreign currency, where DovizTuru is above 1,
                // and Tutar otherwise. Outgoing always uses Tutar.
                Add(r, "payment-plan", (int)N(r, "Id"), D(r, "Vade"), D(r, "Vade"), Money(N(r, N(r, "DovizTuru") > 1 ? "DovizTutar" : "Tutar"), c.Code, "Ödeme planlama · " + S(r, "CariAdi")), S(r, "Aciklama") + " · " + S(r, "FisAciklama"), 0, N(r, "Tutar"), true);
            }
        }
        if (o.Notes)
            foreach (var r in await Rows("SELECT * FROM dbo.Ajanda WHERE Baslangic>=@baseline AND Baslangic<@until AND COALESCE(Bitis,Baslangic)>=@from AND (Kullanici=@user OR Kullanici=-1) AND Silindi=0"))
                Add(r, "note", (int)N(r, "Id"), D(r, "Baslangic"), D(r, "Bitis"), S(r, "Konu"), S(r, "Detay"), 0, 0, false, "TRY", CardRecordValues.Version(r));
        if (o.Appointments)
        {
            var columns = await scope.Columns("IsTanimlari", ct);
            // If IsTanimlari has no SirketKodu column, appointments are not filtered by company at
            // all.
            var where = columns.Contains("SirketKodu") ? await scope.Where("IsTanimlari", "x", ct, false) : "1=1";
            foreach (var r in await Rows(
                "SELECT x.* FROM dbo.IsTanimlari x WHERE " + where + " AND x.Animsatilacak=1 AND x.AnimsatmaZamani>=@appointmentBaseline AND x.AnimsatmaZamani<@until AND DATEADD(minute,30,x.AnimsatmaZamani)>=@from"))
            {
                var time = D(r, "AnimsatmaZamani");
                // Each appointment lasts 30 minutes, matching the DATEADD test that keeps
                // reminders that end on or after From.
                Add(r, "appointment", (int)N(r, "Id"), time, time?.AddMinutes(30), "Randevu · " + S(r, "CariAdi") + " · " + S(r, "Adi"), "İş No: " + S(r, "Kodu"), 0, 0, false);
            }
        }
        await tx.CommitAsync(ct);
        // The composite id starts with the kind, so entries with the same start are ordered by
        // kind text, then record id, then time.
        return result.OrderBy(r => r["start"]).ThenBy(r => r["id"]).ToList();

        // Replaces each {alias} placeholder with that table's scope filter and then binds the same
        // five parameters to every query, whether or not the SQL uses them.
        async Task<List<Dictionary<string, object?>>> Rows(string sql, params (string Table, string Alias, bool WriteRequired)[] tables)
        {
            foreach (var (table, alias, writeRequired) in tables)
                sql = sql.Replace("{" + alias + "}", await scope.Where(table, alias, ct, writeRequired));
            return await shared.Rows(tx, sql, ct,
                ("@from", input.From.Date),
                ("@until", input.To.Date.AddDays(1)),
                ("@baseline", today.Date.AddDays(-7)),
                ("@appointmentBaseline", today.Date.AddDays(-50)),
                ("@user", context.UserId));
        }

        void Add(Dictionary<string, object?> r, string kind, int id, DateTime? start, DateTime? end, string subject, string description,
            decimal incoming = 0, decimal outgoing = 0, bool allDay = true, string currency = "TRY", string? version = null)
        {
            // This repeats the range check by calendar day, because some sources, such as cards
            // and grouped POS rows, compute dates outside SQL. It also drops rows with no start.
            if (start is null || start.Value.Date > input.To.Date || (end ?? start).Value.Date < input.From.Date) return;
            result.Add(new Dictionary<string, object?>
            {
                ["id"] = kind + ":" + id + ":" + start.Value.ToString("s"),
                ["recordId"] = id, ["kind"] = kind, ["start"] = start, ["end"] = end ?? start,
                ["subject"] = subject, ["description"] = description, ["incoming"] = incoming.ToString(CultureInfo.InvariantCulture),
                ["outgoing"] = outgoing.ToString(CultureInfo.InvariantCulture), ["currency"] = currency, ["allDay"] = allDay,
                ["label"] = ErpCalendarRules.Label(kind, incoming > 0, o), ["version"] = version,
                ["shared"] = N(r, "Kullanici") == -1
            });
        }

        (string Code, decimal Rate) Currency(decimal id)
        {
            // Currency ids of 1 or less count as TRY at rate 1. An id missing from rates is shown
            // as "Döviz" plus the id, also at rate 1.
            if (id <= 1) return ("TRY", 1);
            var row = rates.FirstOrDefault(r => N(r, "DovizTuru") == id);
            return (row is null ? "Döviz " + id : S(row, "MerkezBankasıKodu"), row is null ? 1 : N(row, "Rate"));
        }
    }

    /// <summary>
    /// A "delete" action removes a locked, version-checked note owned by the user or shared. Any
    /// other action inserts a new note, and both paths are logged in the same transaction.
    /// </summary>
    internal async Task<object> Note(ErpCalendarNote input, CancellationToken ct)
    {
        ErpCalendarRules.Validate(input);
        if (input.Scope != context.Scope)
            throw new CardRuleException("Kullanıcı/şirket değişti. Takvimi yeniden açın.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var id = input.Id;
        if (input.Action == "delete")
        {
            // The row must be visible to this user and not soft-deleted; otherwise SingleOrDefault
            // yields null and access is denied.
            var old = await shared.Rows(tx,
                "SELECT * FROM dbo.Ajanda WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND (Kullanici=@user OR Kullanici=-1) AND Silindi=0", ct,
                ("@id", id), ("@user", context.UserId));
            Dictionary<string, object?> row = old.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Not değişti. Takvimi yenileyin.", 409);
            // This is a hard delete even though the table has a Silindi flag that the reads filter
            // on.
            await shared.Rows(tx, "DELETE dbo.Ajanda WHERE Id=@id", ct, ("@id", id));
        }
        else
        {
            var values = new Dictionary<string, object?>
            {
                ["Baslangic"] = input.Start,
                ["Bitis"] = input.End,
                ["Konu"] = input.Subject.Trim(),
                ["Detay"] = input.Description + (input.Shared ? "\nEkleyen: " + context.UserName + " · Web App" : ""),
                ["Kullanici"] = input.Shared ? -1 : context.UserId,
                ["Silindi"] = false,
                ["EklemeZamani"] = DateTime.Now
            };
            var schema = await SqlRecordSchema.Read(connection, tx, "Ajanda", timeout, ct);
            SqlRecordSchema.Validate(schema, values, true);
            id = await SqlRecordWriter.Write(connection, tx, "Ajanda", "Id", 0, values, timeout, ct);
        }
        // The log entry is written before commit, so if logging fails, the note change is rolled
        // back too.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, id,
            "ERP Takvimi ajanda · " + input.Action, input.Action == "add", ct, input.Action == "delete");
        await tx.CommitAsync(ct);
        return new { id };
    }
    /// <summary>
    /// Formats with tr-TR N2, then the currency and the reference: for example, 1234.5 with "TRY"
    /// becomes "1.234,50 TRY · " followed by the reference.
    /// </summary>
    internal static string Money(decimal amount, string currency, string reference)
        => amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + currency + " · " + reference;
}
