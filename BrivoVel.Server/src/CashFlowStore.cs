/*
 * Builds one cash-flow snapshot for a caller from the company database. Every read runs inside a
 * single serializable transaction, and each table is narrowed by access predicates from
 * SqlFinancialReportScope. Source rows become dated CashFlowEntry items whose channel label marks
 * the flow kind and direction. Alongside them the snapshot holds cash and bank balances, and
 * either budgets or console forecasts. A null consoleHorizon selects report mode, which converts
 * foreign amounts with the latest rates and shifts or truncates dates. A value selects console
 * mode, which keeps raw due dates, nets amounts against account balances and adds forecasts. Going
 * past 250000 rows or entries aborts with a 409 rather than yielding a partial report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Keeps no per-call state: each Read opens its own connection from menu and takes the command
/// timeout from settings.
/// </summary>
internal sealed class CashFlowStore(FormMenu menu, ErpDatabaseSettings settings)
{
    private readonly FormMenu menu = menu;

    private readonly ErpDatabaseSettings settings = settings;

    /// <summary>
    /// consoleHorizon null means report mode; a value means console mode and also sets the forecast
    /// window passed to CashConsoleRules.Range.
    /// </summary>
    internal async Task<CashFlowSnapshot> Read(CashFlowFilter filter, CustomerAccess access, CancellationToken ct, int? consoleHorizon = null)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps rows already read from changing until commit, so the many
        // separate queries add up consistently; an exception before commit leaves the transaction
        // to be disposed uncommitted.
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var scope = new SqlFinancialReportScope(c, tx, access, settings.CommandTimeoutSeconds);
        // Every query receives these same four parameters, whether it uses them or not; the access
        // lists travel as JSON text in single parameters.
        var args = new (string, object?)[] { ("@company", menu.SirketNo), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)), ("@types", JsonSerializer.Serialize(access.HiddenTypes)) };
        async Task<List<Dictionary<string, object?>>> query(string sql)
        {
            // Only a leading "SELECT " is rewritten (the pattern is anchored), so inner subqueries
            // keep their own SELECT; asking for one row over the limit is what lets overflow be
            // detected.
            var source = Regex.Replace(sql, "^SELECT ", "SELECT TOP(250001) ");
            var rows = await SqlRowReader.Read(c, tx, source, settings.CommandTimeoutSeconds, ct, args);
            // For example, a source returning 250001 rows throws here, while exactly 250000
            // passes.
            if (rows.Count > 250000) throw new CardRuleException("Nakit akış kaynak sınırı aşıldı; kısmi rapor gösterilmedi.", 409);
            return rows;
        }
        // Returns the access predicate for one table alias; parent = true is passed for detail
        // tables joined to a header.
        Task<string> where(string table, string alias, bool parent = false) => scope.Where(table, alias, ct, parent);

        // The reference date comes from the database server's clock, not the application host, and
        // is a date without time.
        var today = (DateTime)(await query("SELECT CONVERT(date,GETDATE()) today"))[0]["today"]!;
        // ROW_NUMBER over descending Tarih keeps only the newest AlisKuru per DovizTuru.
        var rateRows = await query("SELECT DovizTuru,AlisKuru FROM (SELECT DovizTuru,AlisKuru,ROW_NUMBER() OVER(PARTITION BY DovizTuru ORDER BY Tarih DESC) rn FROM dbo.DovizKurlari) latest WHERE rn=1");
        var rates = rateRows.ToDictionary(r => GetInt(r, "DovizTuru"), r => r.GetValueOrDefault("AlisKuru") is null ? (decimal?)null : GetDecimal(r, "AlisKuru"));
        // Currency codes 1 or below count as rate 1, and a missing or null rate also falls back to
        // 1. For example, with no row for code 3, rate(3) returns 1 and leaves amounts
        // unconverted.
        decimal rate(int currency) => currency <= 1 ? 1 : rates.GetValueOrDefault(currency) ?? 1;
        // USD reads rate code 2 and EUR code 3; any other filter currency uses 1, so only those
        // two can fail the check below.
        var selectedRate = filter.Currency == "USD" ? rates.GetValueOrDefault(2) : filter.Currency == "EUR" ? rates.GetValueOrDefault(3) : 1;
        if (selectedRate is null || selectedRate <= 0) throw new CardRuleException("Seçili döviz için geçerli son alış kuru bulunamadı; TL tutarı döviz etiketiyle gösterilmedi.", 409);
        var entries = new List<CashFlowEntry>();
        // Shared helper for most channels: it adds one entry per row and, when truncate is set,
        // drops the time part of the date.
        void add(string channel, IEnumerable<Dictionary<string, object?>> rows, string date, Func<Dictionary<string, object?>, decimal> amount, bool truncate = false)
        {
            foreach (var row in rows)
            {
                // Rows whose date column is null or not a DateTime are skipped silently, not
                // counted as errors.
                if (row.GetValueOrDefault(date) is not DateTime value) continue;
                // The cap is checked before each add, so entries reaching 250000 through this
                // helper throws on the next row.
                if (entries.Count >= 250000) throw new CardRuleException("Nakit akış hareket sınırı aşıldı; kısmi rapor üretilmedi.", 409);
                entries.Add(new(channel, truncate ? value.Date : value, amount(row)));
            }
        }

        // The two tables share one query shape; the second tuple item becomes both the channel
        // prefix and the switch for table-specific columns and status lists.
        foreach (var source in new[] { ("Cekler", "check"), ("Senetler", "note") })
        {
            // ParcaliTahsilati is read only for "note" rows in console mode, the only case that
            // subtracts it.
            var collectedColumn = consoleHorizon is not null && source.Item2 == "note" ? ",h.ParcaliTahsilati" : "";
            var scoped = await where(source.Item1, "h");
            // Tur 1 rows pass with Durumu 0 or 3; Tur 2 rows pass with Durumu 1 for "check" and 0
            // or 1 for "note".
            var rows = await query($"SELECT h.Tur,h.Durumu,h.Vade,h.Tutar,h.DovizTutari,h.DovizTuru{collectedColumn} FROM dbo.{source.Item1} h WHERE {scoped} AND h.Vade IS NOT NULL AND ((h.Tur=1 AND h.Durumu IN(0,3)) OR (h.Tur=2 AND h.Durumu IN({(source.Item2 == "check" ? "1" : "0,1")})))");
            foreach (var row in rows)
            {
                // Report mode shifts the due date through CashFlowRules.Settle: "check" rows use
                // an offset of 1 when CheckNextDay is set and 0 otherwise, and "note" rows use
                // NoteDays. Console mode keeps Vade unchanged.
                var settled = consoleHorizon is null ? CashFlowRules.Settle((DateTime)row["Vade"]!, source.Item2 == "check" ? filter.CheckNextDay ? 1 : 0 : filter.NoteDays, filter.CheckNextDay) : (DateTime)row["Vade"]!;
                // Report mode converts foreign rows, e.g. DovizTutari 100 with DovizTuru 2 at rate
                // 30 gives 3000, and uses Tutar for base currency. Console mode uses Tutar less
                // any partial collection on notes.
                var amount = consoleHorizon is null
                    ? GetInt(row, "DovizTuru") > 1 ? GetDecimal(row, "DovizTutari") * rate(GetInt(row, "DovizTuru")) : GetDecimal(row, "Tutar")
                    : GetDecimal(row, "Tutar") - (source.Item2 == "note" ? GetDecimal(row, "ParcaliTahsilati") : 0);
                // Rows are appended directly here, bypassing add's cap and date check; Vade is
                // non-null from the SQL filter, and the final count check catches overflow.
                entries.Add(new($"{source.Item2}-{(GetInt(row, "Tur") == 1 ? "in" : "out")}", settled, amount));
            }
        }
        var bankScope = await where("BankaHareketleri", "h");
        var posScope = await where("VisaPoslar", "p");
        // Only active POS terminals with blocked amounts not yet released count; the entry is
        // dated at BlokeCozulmeZamani with its time kept.
        var pos = await query($"SELECT h.BlokeCozulmeZamani date,h.Tutar amount FROM dbo.BankaHareketleri h JOIN dbo.VisaPoslar p ON p.PosId=h.VisaPosId WHERE {bankScope} AND {posScope} AND p.Aktif=1 AND (h.VisaPosCozuldu<>1 OR h.VisaPosCozuldu IS NULL)");
        add("pos", pos, "date", r => GetDecimal(r, "amount"));
        var otherScope = await where("DigerOdemeVeAlacaklar", "h");
        var other = await query($"SELECT h.Tarih,h.Alacak,h.Odeme,h.DovizTuru FROM dbo.DigerOdemeVeAlacaklar h WHERE {otherScope}");
        // Each row yields both an "other-in" and an "other-out" entry, even when one of the two
        // amounts is zero; console mode skips currency conversion.
        add("other-in", other, "Tarih", r => GetDecimal(r, "Alacak") * (consoleHorizon is not null ? 1 : rate(GetInt(r, "DovizTuru"))));
        add("other-out", other, "Tarih", r => GetDecimal(r, "Odeme") * (consoleHorizon is not null ? 1 : rate(GetInt(r, "DovizTuru"))));
        var accountScope = await where("CariHareketleri", "h");
        // Only payment-planned movements pass: they must have a nonzero side, a Turu other than
        // 92, and no document flagged Odendi. Rows with a null Turu pass SQL and are rejected
        // below.
        var invoices = await query($"SELECT h.CariId,h.OdemePlanlananTarih,h.Borc,h.Alacak,h.AcikTutar,h.Tutar,h.Turu FROM dbo.CariHareketleri h WHERE {accountScope} AND h.OdemePlanlandi=1 AND (h.Borc>0 OR h.Alacak>0) AND (h.Turu<>92 OR h.Turu IS NULL) AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.BelgeId=h.HareketBelgeId AND b.Odendi=1)");
        if (invoices.Any(r => r.GetValueOrDefault("Turu") is null)) throw new CardRuleException("Planlı faturanın işlem türü bulunamadı; kısmi rapor üretilmedi.", 409);
        // Console mode nets invoices against each account's Borc minus Alacak total; report mode
        // leaves the map empty, and the invoice helper never reads it there.
        var balances = consoleHorizon is null ? new Dictionary<int, decimal>() : (await query($"SELECT h.CariId,SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) balance FROM dbo.CariHareketleri h WHERE {await where("CariHareketleri", "h")} AND h.CariId IS NOT NULL GROUP BY h.CariId")).ToDictionary(r => GetInt(r, "CariId"), r => GetDecimal(r, "balance"));
        // Report mode keeps every invoice; console mode drops rows whose AcikTutar is present but
        // zero or negative.
        bool keep(Dictionary<string, object?> r) => consoleHorizon is null || r.GetValueOrDefault("AcikTutar") is null || GetDecimal(r, "AcikTutar") > 0;
        // Report mode takes the first positive of AcikTutar, then Tutar, then the side amount. For
        // example, AcikTutar 0, Tutar 0 and Borc 500 gives 500. Console mode leaves the amount to
        // CashConsoleRules.Invoice, passing the account balance negated for the Alacak side.
        decimal invoice(Dictionary<string, object?> r, string side) => consoleHorizon is null
            ? GetDecimal(r, "AcikTutar") > 0 ? GetDecimal(r, "AcikTutar") : GetDecimal(r, "Tutar") > 0 ? GetDecimal(r, "Tutar") : GetDecimal(r, side)
            : CashConsoleRules.Invoice(r.GetValueOrDefault("AcikTutar") is null ? null : GetDecimal(r, "AcikTutar"), GetDecimal(r, "Tutar"), (r.GetValueOrDefault("CariId") is null ? 0 : balances.GetValueOrDefault(GetInt(r, "CariId"))) * (side == "Borc" ? 1 : -1));
        // The filter is lazy, and a row with both Borc and Alacak above zero produces one entry on
        // each side.
        var openInvoices = invoices.Where(keep);
        // Dates are truncated to the day only in report mode.
        add("invoice-in", openInvoices.Where(r => GetDecimal(r, "Borc") > 0), "OdemePlanlananTarih", r => invoice(r, "Borc"), consoleHorizon is null);
        add("invoice-out", openInvoices.Where(r => GetDecimal(r, "Alacak") > 0), "OdemePlanlananTarih", r => invoice(r, "Alacak"), consoleHorizon is null);
        var dbsScope = await where("BankaDbsKayitlari", "h");
        var dbs = await query($"SELECT h.VadeTarihi,h.DovizTutar,h.DovizTuru,h.Turu FROM dbo.BankaDbsKayitlari h WHERE {dbsScope} AND (h.Kapandi<>1 OR h.Kapandi IS NULL) AND h.DovizTutar>0");
        // Unlike the "other" channels, these amounts are converted by rate in both modes; Turu
        // values other than 1 or 2 are ignored.
        add("dbs-in", dbs.Where(r => GetInt(r, "Turu") == 1), "VadeTarihi", r => GetDecimal(r, "DovizTutar") * rate(GetInt(r, "DovizTuru")), consoleHorizon is null);
        add("dbs-out", dbs.Where(r => GetInt(r, "Turu") == 2), "VadeTarihi", r => GetDecimal(r, "DovizTutar") * rate(GetInt(r, "DovizTuru")), consoleHorizon is null);
        var loanScope = await where("KrediOdemePlani", "h");
        var loanRights = await where("Kredi", "k");
        var loans = await query($"SELECT h.Vade,h.TaksitTutari,k.DovizTuru FROM dbo.KrediOdemePlani h JOIN dbo.Kredi k ON k.Id=h.KrediId WHERE {loanScope} AND {loanRights}");
        add("loan", loans, "Vade", r => GetDecimal(r, "TaksitTutari") * rate(GetInt(r, "DovizTuru")), consoleHorizon is null);
        var letterScope = await where("AkreditifOdemePlani", "h");
        var letterRights = await where("Akreditifler", "a");
        var letters = await query($"SELECT h.Vade,h.TaksitTutari,h.OdenenTutar,COALESCE(h.DovizTuru,a.DovizTuru,1) currency FROM dbo.AkreditifOdemePlani h JOIN dbo.Akreditifler a ON a.Id=h.AkreditifId WHERE {letterScope} AND {letterRights} AND a.Durumu IN(1,2) AND h.TaksitTutari>0");
        // Only the unpaid remainder counts, floored at zero: TaksitTutari 1000 with OdenenTutar
        // 1200 gives 0. The currency falls back from the plan row to the header, then to 1.
        add("letter-credit", letters, "Vade", r => Math.Max(0, GetDecimal(r, "TaksitTutari") - GetDecimal(r, "OdenenTutar")) * rate(GetInt(r, "currency")), consoleHorizon is null);
        var cardScope = await where("KrediKartlari", "h");
        var cards = await query($"SELECT h.Id,h.HesapKesimGunu,h.OdemeHesapKesimGunSayisi FROM dbo.KrediKartlari h WHERE {cardScope}");
        var cardRows = cards;
        var cardRights = await where("KrediKartlari", "k");
        var detailScope = await where("KrediKartHarcamaDetay", "d", true);
        var charges = await query($"SELECT d.KrediKartId,d.Vade,d.Tutar FROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId WHERE {cardRights} AND {detailScope} AND (d.Odendi<>1 OR d.Odendi IS NULL)");
        // Statement logic lives in CashFlowRules.CardPayments, which gets each card's cut-off
        // settings plus its unpaid dated charges and a console flag. Its results bypass add's cap
        // and are checked at the end.
        entries.AddRange(CashFlowRules.CardPayments(today, cardRows.Select(r => new CashFlowCard(GetInt(r, "Id"), GetInt(r, "HesapKesimGunu"), GetInt(r, "OdemeHesapKesimGunSayisi"))), charges.Where(r => r.GetValueOrDefault("Vade") is DateTime).Select(r => new CashFlowCharge(GetInt(r, "KrediKartId"), (DateTime)r["Vade"]!, GetDecimal(r, "Tutar"))).ToArray(), consoleHorizon is not null));
        // Payment and collection actions feed report mode only; AksiyonTipi 1 is "action-in", 2 is
        // "action-out", and dates are truncated.
        if (consoleHorizon is null)
        {
            var actionScope = await where("CariOdemeTahsilatAksiyonlari", "h");
            var actions = await query($"SELECT h.PlanTarihi,h.Tutar,h.AksiyonTipi FROM dbo.CariOdemeTahsilatAksiyonlari h WHERE {actionScope}");
            add("action-in", actions.Where(r => GetInt(r, "AksiyonTipi") == 1), "PlanTarihi", r => GetDecimal(r, "Tutar"), true);
            add("action-out", actions.Where(r => GetInt(r, "AksiyonTipi") == 2), "PlanTarihi", r => GetDecimal(r, "Tutar"), true);
        }

        var paymentHeaderScope = await where("PlanliOdemeFisi", "h");
        var paymentDetailScope = await where("PlanliOdemeDetayi", "d", true);
        var payments = await query($"SELECT d.Vade,d.Tutar FROM dbo.PlanliOdemeDetayi d JOIN dbo.PlanliOdemeFisi h ON h.Id=d.PlanliOdemeFisId WHERE {paymentHeaderScope} AND {paymentDetailScope}");
        // Payment-plan entries keep their time part in both modes.
        add("payment-plan", payments, "Vade", r => GetDecimal(r, "Tutar"));
        var cashScope = await where("KasaFisleri", "h");
        // Report mode sums Borc minus Alacak per currency and converts each group. Console mode
        // limits the sum to active cash registers without conversion. A SUM over no rows is null,
        // which GetDecimal reads as 0.
        var cash = consoleHorizon is null
            ? (await query($"SELECT SUM(h.Borc) Borc,SUM(h.Alacak) Alacak,h.DovizTuru FROM dbo.KasaFisleri h WHERE {cashScope} GROUP BY h.DovizTuru")).Sum(r => (GetDecimal(r, "Borc") - GetDecimal(r, "Alacak")) * rate(GetInt(r, "DovizTuru")))
            : (await query($"SELECT SUM(h.Borc) Borc,SUM(h.Alacak) Alacak FROM dbo.KasaFisleri h JOIN dbo.KasaKartlari k ON k.ID=h.KasaId WHERE {cashScope} AND {await where("KasaKartlari", "k")} AND k.Aktif=1")).Sum(r => GetDecimal(r, "Borc") - GetDecimal(r, "Alacak"));
        var bankBalanceScope = await where("BankaHareketleri", "h");
        var bankRights = await where("BankaHesaplari", "b");
        // Only HesapTuru 0 accounts count, and console mode also requires Aktif=1. Each Turu group
        // goes through BankRules.Balance with fixed trailing arguments 0, 0 and 1, and only its
        // first result item is kept.
        var banks = (await query($"SELECT SUM(h.Borc) Borc,SUM(h.Alacak) Alacak,SUM(h.Komisyon) Komisyon,h.Turu FROM dbo.BankaHareketleri h JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId WHERE {bankBalanceScope} AND {bankRights} AND b.HesapTuru=0 {(consoleHorizon is null ? "" : "AND b.Aktif=1")} GROUP BY h.Turu")).Sum(r => BankRules.Balance(GetDecimal(r, "Borc"), GetDecimal(r, "Alacak"), GetDecimal(r, "Komisyon"), GetInt(r, "Turu"), 0, 0, 1).Item1);
        var forecasts = new List<CashConsoleForecast>();
        if (consoleHorizon is not null)
        {
            // Both forecast kinds below only use rows or dates inside this window.
            var (from, until) = CashConsoleRules.Range(today, consoleHorizon.Value);
            var foreignRows = await query($"SELECT h.CariId,h.Turu,h.Vade,h.Borc,h.Alacak FROM dbo.CariHareketleri h WHERE {await where("CariHareketleri", "h")} AND h.CariId IS NOT NULL AND h.AcikTutar>0 AND (h.OdemePlanlandi<>1 OR h.OdemePlanlandi IS NULL) AND h.Turu IN(28,29,21,24)");
            // Open, unplanned movements are grouped per account: Turu 28 or 29 with Borc for
            // receipts, 21 or 24 with Alacak for payments. Each account's sum is passed with its
            // balance (negated for payments) to ForecastBalance, and the results are added.
            foreach (var receipt in new[] { true, false })
                forecasts.Add(new(receipt ? "forecast-in" : "forecast-out", foreignRows.Where(r => r.GetValueOrDefault("Vade") is DateTime value && value >= from && value <= until && (receipt ? GetInt(r, "Turu") is 28 or 29 : GetInt(r, "Turu") is 21 or 24) && GetDecimal(r, receipt ? "Borc" : "Alacak") > 0).GroupBy(r => GetInt(r, "CariId")).Sum(g => CashConsoleRules.ForecastBalance(g.Sum(r => GetDecimal(r, receipt ? "Borc" : "Alacak")), balances.GetValueOrDefault(g.Key) * (receipt ? 1 : -1)))));
            var documentScope = await where("BelgeDetaylari", "h");
            // History is summed per Turu across all dates, with first and last dates for each, so
            // later grouping can span several Turu values.
            var costs = await query($"SELECT h.Turu,MIN(h.Tarih) firstDate,MAX(h.Tarih) lastDate,SUM(h.Net) amount FROM dbo.BelgeDetaylari h WHERE {documentScope} AND h.GirisCikisKodu<>0 AND h.Turu IN(4,8,7,9,1) GROUP BY h.Turu");
            (string Kind, int[] Types)[] detailTypes = [("forecast-cost", [4]), ("forecast-sales", [8, 7, 9]), ("forecast-purchase", [1])];
            foreach (var group in detailTypes)
            {
                var rows = costs.Where(r => group.Types.Contains(GetInt(r, "Turu"))).ToArray();
                var dates = rows.SelectMany(r => new object?[] { r.GetValueOrDefault("firstDate"), r.GetValueOrDefault("lastDate") }).OfType<DateTime>().ToArray();
                // Each kind sums the amounts of its Turu groups and spans from the earliest to the
                // latest date among them; with no dated rows the forecast is 0 instead of calling
                // Historical.
                forecasts.Add(new(group.Kind, dates.Length == 0 ? 0 : CashConsoleRules.Historical(rows.Sum(r => GetDecimal(r, "amount")), dates.Min(), dates.Max(), from, until)));
            }
        }
        var budgets = Array.Empty<CashFlowBudget>();
        if (consoleHorizon is null)
        {
            var budgetScope = await where("ButceOdemeTahsilatTahminleri", "h");
            // The budget window starts at CashFlowRules.LegacyMonday(today) and runs 12 months
            // ahead for "monthly" and 3 months for any other period; rows are filtered by this
            // window in memory after the query.
            var from = CashFlowRules.LegacyMonday(today);
            var until = today.AddMonths(filter.Period == "monthly" ? 12 : 3);
            var rows = await query($"SELECT h.Tarih,h.TuruYazi,h.Tahsilat,h.Odeme FROM dbo.ButceOdemeTahsilatTahminleri h WHERE {budgetScope} AND h.Onaylandi=1");
            budgets = rows.Where(r => r.GetValueOrDefault("Tarih") is DateTime value && value >= from && value <= until).Select(r => new CashFlowBudget((DateTime)r["Tarih"]!, Convert.ToString(r["TuruYazi"]) ?? "", GetDecimal(r, "Tahsilat"), GetDecimal(r, "Odeme"))).ToArray();
        }
        // Repeats the entry cap for entries added directly by the note and card steps, which add
        // does not guard.
        if (entries.Count > 250000) throw new CardRuleException("Nakit akış hareket sınırı aşıldı; kısmi rapor üretilmedi.", 409);
        // Commit comes only after every read has succeeded, so a failure anywhere above returns
        // nothing.
        await tx.CommitAsync(ct);
        return new(today, cash, banks, selectedRate.Value, entries, budgets, forecasts);
    }

    /// <summary>
    /// A missing or null column reads as 0, while a value Convert cannot turn into a number throws.
    /// </summary>
    internal static decimal GetDecimal(Dictionary<string, object?> r, string field) => Convert.ToDecimal(r.GetValueOrDefault(field) ?? 0);
    internal static int GetInt(Dictionary<string, object?> r, string field) => Convert.ToInt32(r.GetValueOrDefault(field) ?? 0);
}
