/*
 * Builds the detailed cash-flow rows for a due-date range by merging three sources:
 * caller-supplied SQL projections, projected credit-card statement payments and planned invoice
 * payments or collections. All reads share one connection, one transaction and the
 * @TARIHBAS/@TARIHBIT parameters through FinancialReportQuery. The combined list is capped at
 * 250,000 rows, then numbered, its amounts turned into text, and sorted by Vade.
 */
namespace BrivoVel.Server;

using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>Hareket, kart ve planlı-fatura matrisini yöneten ortak okuma akışı.</summary>
internal static class CashFlowDetailReader
{
    /// <summary>
    /// A missing key or null value reads as zero; any other value goes through Convert, so a
    /// non-numeric value throws.
    /// </summary>
    internal static decimal Decimal(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0);
    internal static int Int(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);

    internal static async Task<object> Read(SqlConnection c, SqlTransaction tx, int timeout,
        string company, CashFlowDetailRequest f, CustomerAccess access, CancellationToken ct)
    {
        // A default From or To counts as unset, and an inverted range is rejected before any query
        // runs.
        if (f.From == default || f.To == default || f.From > f.To) throw new ArgumentException("Geçerli bir vade aralığı seçin.");
        // The upper bound is the last second of the To day, so items due at any time that day fall
        // inside.
        DateTime from = f.From.ToDateTime(TimeOnly.MinValue), until = f.To.ToDateTime(new TimeOnly(23, 59, 59));
        var reader = new FinancialReportQuery(c, tx, timeout, company, access, ct,
            ("@TARIHBAS", from), ("@TARIHBIT", until));
        var queries = f.Queries; var projectionFields = f.Fields;
        var items = new List<Dictionary<string, object?>>();
        foreach (var q in queries)
        {
            // Each query becomes a derived table whose columns are renamed to Fields, so every
            // source yields the same keys; TOP(250001) fetches one row past the cap so that
            // overflow can be detected.
            var rows = await reader.Read("SELECT TOP(250001) * FROM (" + q + ") projection(" +
                string.Join(",", projectionFields) + ")");
            items.AddRange(rows);
            // The cap counts the running total across all queries, not each query alone.
            if (items.Count > 250_000) throw new CardRuleException("Nakit akış raporu 250.000 hareketi aşıyor. Tarih aralığını daraltın; kısmi toplam gösterilmedi.");
        }
        // Today comes from the database server clock, not the application host.
        var now = await SqlRowReader.Read(c, tx, "SELECT CONVERT(date,GETDATE()) today", timeout, ct);
        var today = (DateTime)now[0]["today"]!;

        void add(string type, DateTime date, decimal payment, decimal receipt, string debtor = "",
            string bank = "", string customer = "", string code = "", string project = "", string projectName = "",
            decimal fxPayment = 0, decimal fxReceipt = 0, string currency = "TRY", string description = "")
        {
            // For a date in March, Ay becomes "03-Mart". The values must stay in the same order as
            // the key names below, since Zip pairs them by position.
            object?[] values = [type, date, debtor, date.ToString("MM-MMMM", new CultureInfo("tr-TR")), date.Year, payment, receipt, bank,
                customer, project, projectName, fxPayment, fxReceipt, currency, description, code];
            items.Add(new[]{"Tip","Vade","Borc","Ay","Yil","Odeme","Tahsilat","Banka","CariHesap","ProjeKodu",
                "ProjeAciklamasi","DovizliOdeme","DovizliTahsilat","DovizTuruYazi","Aciklama","CariHesapKodu"}
                .Zip(values).ToDictionary(x => x.First, x => x.Second));
            if (items.Count > 250_000) throw new CardRuleException("Nakit akış raporu 250.000 hareketi aşıyor. Tarih aralığını daraltın; kısmi toplam gösterilmedi.");
        }

        if (f.Cards)
        {
            var cards = await reader.Read("SELECT TOP(250001) Id,HesapKesimGunu,OdemeHesapKesimGunSayisi,KartAdi,CariKodu FROM KrediKartlari");
            var plans = await reader.Read("SELECT TOP(250001) d.KrediKartId,d.Vade,d.Tutar FROM KrediKartHarcamaDetay d WHERE (d.Odendi<>1 OR d.Odendi IS NULL)");
            if (cards.Count > 250_000 || plans.Count > 250_000) throw new CardRuleException("Kart ekstresi kaynak sınırı aşıldı; kısmi rapor üretilmedi.");
            // Plan lines whose Vade is not a date are dropped, and every card shares the remaining
            // charges.
            var charges = plans.Where(r => r["Vade"] is DateTime).Select(r =>
                new CashFlowCharge(Int(r, "KrediKartId"), (DateTime)r["Vade"]!, Decimal(r, "Tutar"))).ToArray();
            foreach (var card in cards)
            {
                // CardPayments runs once per card against the full charge list. With
                // MidnightCutoff the end bound is the start of the To day, otherwise the full-day
                // bound plus 98 ms, matching the invoice query. The card amount also fills the
                // foreign-currency payment.
                foreach (var p in CashFlowRules.CardPayments(today, [new CashFlowCard(Int(card, "Id"), Int(card, "HesapKesimGunu"), Int(card, "OdemeHesapKesimGunSayisi"))], charges, true))
                    if (p.Date >= from && (f.MidnightCutoff ? p.Date <= f.To.ToDateTime(TimeOnly.MinValue) : p.Date <= until.AddMilliseconds(98)))
                        add("Firma Kredi Kartı Ödemesi", p.Date, p.Amount, 0, Convert.ToString(card["KartAdi"]) ?? "", "", "", Convert.ToString(card["CariKodu"]) ?? "",
                            "", "", p.Amount);
            }
        }

        if (f.Invoices)
        {
            // Only open, payment-planned movements that are not of type 92 and whose document is
            // not paid are read. Balance is the sum of Borc minus Alacak over all movements of the
            // same account.
            var invoices = await reader.Read(
                "SELECT TOP(250001) h.*,c.Adi CustomerName,c.Kodu CustomerCode,p.Kodu ProjectCode,p.Adi ProjectName,d.MerkezBankasıKodu CurrencyName,(SELECT SUM(b.Borc-b.Alacak) FROM CariHareketleri b WHERE b.CariId=h.CariId) Balance FROM CariHareketleri h LEFT JOIN Cariler c ON c.CariId=h.CariId LEFT JOIN ProjeKodlari p ON p.Id=h.ProjeId LEFT JOIN Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.OdemePlanlandi=1 AND (h.AcikTutar IS NULL OR h.AcikTutar>0) AND h.Turu<>92 AND h.OdemePlanlananTarih>=@TARIHBAS AND h.OdemePlanlananTarih<="
                + (f.MidnightCutoff ? "CONVERT(date,@TARIHBIT)" : "DATEADD(ms,98,@TARIHBIT)") + " AND NOT EXISTS(SELECT 1 FROM Belgeler b WHERE b.BelgeId=h.HareketBelgeId AND b.Odendi=1)");
            if (invoices.Count > 250_000) throw new CardRuleException("Planlı fatura kaynak sınırı aşıldı.");
            foreach (var h in invoices)
            {
                if (h["Tutar"] is null) continue;
                // A positive Borc marks a collection; otherwise the row is a payment.
                bool income = Decimal(h, "Borc") > 0;
                decimal m = ErpCalendarRules.PlannedAmount(Decimal(h, "Tutar"), h["AcikTutar"] as decimal?, income ? 1 : 0, Decimal(h, "Balance"));
                if (m <= 0) continue;
                string invoice = BrivoVel.Application.AccountingCodes.DocumentAccountingProjection.InvoicePostingTitle((short)(Int(h, "Turu") - 20));
                // CariHesap gets the customer name, No and posting title joined by spaces.
                add(income ? "Planlı Fatura Tahsilatı" : "Planlı Fatura Ödemesi", (DateTime)h["OdemePlanlananTarih"]!,
                    income ? 0 : m, income ? m : 0, invoice, "", Str("CustomerName") + " " + Str("No") + " " + invoice,
                    Str("CustomerCode"), Str("ProjectCode"), Str("ProjectName"), income ? 0 : Decimal(h, "DovizTutar"),
                    income ? Decimal(h, "DovizTutar") : 0, h["CurrencyName"] is null ? "TRY" : Str("CurrencyName"), Str("Aciklama"));
                // Str reads a column of the current row as text, turning a missing or null value
                // into an empty string.
                continue; string Str(string key) => Convert.ToString(h.GetValueOrDefault(key)) ?? "";
            }
        }
        int id = 0;
        foreach (var r in items)
        {
            // && binds tighter than ||, so a null TRY side paired with a non-zero foreign side
            // aborts the whole report. Only query rows can cause this, since add always fills both
            // TRY sides.
            if (r["Odeme"] is null && Decimal(r, "DovizliOdeme") != 0 || r["Tahsilat"] is null && Decimal(r, "DovizliTahsilat") != 0)
                throw new CardRuleException("Nakit akış kaydının TL tutarı hesaplanamadı. Kaynak tutarı ve son alış kurunu kontrol edin; kısmi rapor üretilmedi.");
            // Ids follow insertion order (queries, then cards, then invoices), not the final Vade
            // order.
            r["id"] = ++id;
            foreach (var key in new[] { "Odeme", "Tahsilat", "DovizliOdeme", "DovizliTahsilat" })
                if (r[key] is { } n) r[key] = Convert.ToDecimal(n).ToString(CultureInfo.InvariantCulture);
        }
        // OrderBy is stable, so rows sharing a Vade keep their insertion order.
        return new { rows = items.OrderBy(r => r["Vade"]).ToArray(), today = DateOnly.FromDateTime(today), filter = f.Filter! };
    }
}
