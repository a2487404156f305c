/*
 * Builds a day-by-day cash-flow table from a snapshot of entries. Each day between From and To
 * inclusive sums every channel's entries inside that channel's time window. The opening bank
 * balance is added on the first day, running totals are kept, and each row is a string-keyed
 * dictionary whose decimal values become invariant-culture strings. Calculate validates the filter
 * before using Window for each channel and day.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record DailyCashFlowFilter(DateOnly From, DateOnly To, bool CheckNextDay = true);
public sealed record DailyCashFlowSnapshot(DateTime Today, decimal Bank, IReadOnlyList<CashFlowEntry> Entries);
public static class DailyCashFlowRules
{
    public static readonly string[] DetailFields = ["Tip", "Vade", "Borc", "Ay", "Yil", "Odeme", "Tahsilat", "Banka", "CariHesap", "ProjeKodu", "ProjeAciklamasi", "DovizliOdeme", "DovizliTahsilat", "DovizTuruYazi", "Aciklama", "CariHesapKodu"];
    /// <summary>
    /// Channel matches CashFlowEntry.Channel, Field is the row column written, and Inflow picks
    /// which total the value joins.
    /// </summary>
    public static readonly (string Channel, string Field, string Label, bool Inflow)[] Channels =
    [("check-in", "MCek", "M.Çekler", true), ("note-in", "MSenet", "Müşteri Senedi", true), ("pos", "VisaPos", "Visa Pos", true), ("other-in", "DigerGelir", "Diğer Gelir (Planlı)", true),
("invoice-in", "FaturaTahsilati", "Planlı Fatura Tahsilatı", true), ("dbs-in", "DbsTahsilat", "Dbs Tahsilat", true), ("check-out", "BorcÇek", "Borç Çeki", false),
("note-out", "BorcSenet", "Borç Senedi", false), ("invoice-out", "FaturaOdeme", "Planlı Fatura Ödemesi", false), ("loan", "KrediOdemesi", "Kredi Ödemesi", false),
("letter-credit", "AkreditifOdemesi", "Akreditif", false), ("other-out", "DigerOdeme", "Diğer Gider (Planlı)", false), ("card", "KrediKartiOdeme", "Kredi Kartı Ödemesi", false),
("dbs-out", "DbsOdemesi", "Dbs Ödemesi", false), ("payment-plan", "OdemePlanlama", "Ödeme Planlama Kayıtları", false)];
    public static void Validate(DailyCashFlowFilter f)
    {
        // The year bounds keep the window arithmetic (up to three days back, nearly a day forward)
        // inside the DateTime range.
        if (f.From == default || f.To == default || f.From > f.To || f.From.Year < 2 || f.To.Year >= 9999)
        {
            throw new ArgumentException("Geçerli bir tarih aralığı seçin.");
        }
    }

    /// <summary>
    /// Returns 0 when amount is null. Otherwise it is the smaller of open (or amount) and the
    /// balance on the receipt or payment side, floored at 0. Open 80 with balance 50 gives 50 for a
    /// receipt and 0 for a payment.
    /// </summary>
    public static decimal Planned(decimal? open, decimal? amount, decimal balance, bool receipt) => amount is null ? 0 : Math.Max(0, Math.Min(open ?? amount.Value, receipt ? balance : -balance));
    public static (DateTime Start, DateTime End)? Window(DateTime day, string channel, bool next)
    {
        var start = day.Date; var end = start;
        if (next && channel is "check-in" or "note-in")
        {
            // With next-day checking, weekend days return no window, so these two channels show 0.
            if (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return null;
            if (channel == "check-in")
            {
                // Check-in windows: Monday covers the previous Friday only, Tuesday covers
                // Saturday through Monday, and other weekdays cover the previous day. Note-in on
                // Monday covers Saturday through Monday.
                start = day.Date.AddDays(day.DayOfWeek is DayOfWeek.Monday or DayOfWeek.Tuesday ? -3 : -1);
                end = day.DayOfWeek == DayOfWeek.Tuesday ? day.Date.AddDays(-1) : start;
            }
            else if (day.DayOfWeek == DayOfWeek.Monday)
            {
                start = start.AddDays(-2);
            }
        }

        // Windows end at 23:59:59.099, or at 23:59:59.999 for payment-plan.
        return (start, end.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(channel == "payment-plan" ? 999 : 99));
    }
    public static List<Dictionary<string, object?>> Calculate(DailyCashFlowFilter f, DailyCashFlowSnapshot snapshot)
    {
        Validate(f);
        List<Dictionary<string, object?>> rows = [];
        decimal running = 0, low = 0;
        var entries = snapshot.Entries.ToLookup(e => e.Channel);
        // The range is inclusive, so From equal to To gives one day.
        var days = f.To.DayNumber - f.From.DayNumber + 1;
        for (var index = 0; index < days; index++)
        {
            var date = f.From.AddDays(index).ToDateTime(TimeOnly.MinValue);
            // The bank balance appears only on the first day and counts as inflow.
            var bank = index == 0 ? snapshot.Bank : 0m;
            var inflow = bank;
            decimal outflow = 0;
            var row = new Dictionary<string, object?>
            {
                ["id"] = index + 1,
                ["Tarih"] = date.ToString("yyyy-MM-dd"),
                ["Ay"] = date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                ["Banka"] = bank
            };
            foreach (var (channel, column, _, isInflow) in Channels)
            {
                var range = Window(date, channel, f.CheckNextDay);
                var value = range is null ? 0 : entries[channel].Where(e => e.Date >= range.Value.Start && e.Date <= range.Value.End).Sum(e => e.Amount);
                row[column] = value;
                if (isInflow) { inflow += value; } else { outflow += value; }
            }
            var net = inflow - outflow;
            // Running includes the opening bank balance, and low leaves it out. With bank 1000,
            // receipts 200 and payments 500: inflow 1200, net 700, running 700, low -300.
            running += net; low += net - bank;
            row["GelirToplami"] = inflow; row["GiderToplami"] = outflow; row["GunlukFark"] = net; row["ToplamDenge"] = running; row["YuruyenToplam"] = low;
            // Decimals are turned into strings only after every total is computed. The integer id
            // stays numeric.
            foreach (var key in row.Where(p => p.Value is decimal).Select(p => p.Key).ToArray()) row[key] = ((decimal)row[key]!).ToString(CultureInfo.InvariantCulture);
            rows.Add(row);
        }
        return rows;
    }
}
