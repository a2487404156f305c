/*
 * Sorts a customer's debit movements into aging bands and can then redistribute them against the
 * customer's balance. Calculate validates the filter and gets the band list for the mode from
 * Bands. It adds each dated debit to the band its date falls in and keeps a running
 * debit-minus-credit balance, then passes both to Close. Close either returns a copy of the banded
 * amounts or, when FIFO is requested, trims them so they account for the balance. The order in
 * which bands are walked depends on the mode.
 */
using System.Collections;
using System.Globalization;

namespace BrivoVel.Application;

public static class CustomerAgingAnalysisRules
{
    public static readonly string[] Modes = { "transaction-days", "due-days", "transaction-months", "due-months", "due-weeks" };
    /// <summary>
    /// Used for month names and for upper-casing band labels, so Turkish casing rules such as the
    /// dotted capital İ apply.
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static void Validate(CustomerAgingAnalysisFilter f)
    {
        // Null Usages or Sectors arrays pass, while null code or tax strings fail; any failed
        // check throws instead of returning a result.
        if (!Modes.Contains(f.Mode) || f.Status is not ("all" or "active" or "inactive") ||
            f.CodeFrom is null || f.CodeTo is null || f.TaxId is null ||
            f.CodeFrom.Length > 100 || f.CodeTo.Length > 100 || f.TaxId.Length > 30 ||
            f.ProjectId < 0 || f.SalespersonId < 0 || f.CustomerId < 0 || (f.Usages?.Length ?? 0) > 100 || (f.Sectors?.Length ?? 0) > 100 ||
            f.Usages?.Any(x => x < 0) == true || f.Sectors?.Any(x => x < 0) == true)
         throw new ArgumentException("Yaşlandırma filtreleri geçersiz.");
    }

    public static AgingBand[] Bands(string mode, DateTime today)
    {
        if (!Modes.Contains(mode))
            throw new ArgumentException("Yaşlandırma modu aktarılmadı.");
        today = today.Date;
        // Ten monthly bands sit between a past band and a future band. For transaction-months the
        // last of them is the current month; for due-months they run from five months back to four
        // months ahead.
        if (mode.EndsWith("months"))
        {
            var current = new DateTime(today.Year, today.Month, 1);
            var first = current.AddMonths(mode == "due-months" ? -5 : -9);
            var list = new List<AgingBand> { new("past", "Daha Geçmiş", null, first, null, null) };
            for (var i = 0; i < 10; i++)
            {
                var start = first.AddMonths(i);
                list.Add(new($"band{i}", start.ToString("yyyy-MMMM", Turkish).ToUpper(Turkish), start, start.AddMonths(1), null, null));
            }
            // Starts on the last day of the tenth band; Calculate counts a date here only when it
            // is strictly later, so that day stays in the last monthly band.
            list.Add(new("future", "Daha Gelecek", first.AddMonths(10).AddDays(-1), null, null, null));
            return [.. list];
        }
        if (mode == "due-weeks")
        {
            // Twenty weeks run from seventy days before today to seventy days after it, and each
            // label shows the week's first and seventh day as dd.MM.
            var first = today.AddDays(-70);
            var list = new List<AgingBand> { new("past", "Daha Geçmiş", null, first, null, null) };
            for (var i = 0; i < 20; i++)
            {
                var start = first.AddDays(i * 7);
                list.Add(new($"band{i}", start.ToString("dd.MM") + "-" + start.AddDays(6).ToString("dd.MM"), start, start.AddDays(7), null, null));
            }
            list.Add(new("future", "Daha Gelecek", first.AddDays(140), null, null, null));
            return [.. list];
        }
        // Ranges are inclusive at both ends and are applied to today minus the date, so negative
        // values mean a date after today, labelled as not yet due.
        var ranges = mode == "transaction-days"
            ? new (int A, int B)[] { (0, 15), (16, 30), (31, 45), (46, 60), (61, 75), (76, 90), (91, 120), (121, 150), (151, int.MaxValue) }
            : new (int A, int B)[] { (int.MinValue, -91), (-90, -61), (-60, -31), (-30, -16), (-15, -1), (0, 15), (16, 30), (31, 60), (61, 90), (91, 120), (121, 150), (151, int.MaxValue) };
        // For example, (-30, -16) is labelled "16-30 Günü Gelmemiş" and (16, 30) is labelled
        // "16-30 Gün".
        var bands = ranges.Select((range, i) => new AgingBand(
            "band" + i,
            range.B >= 0 ? range.B == int.MaxValue ? mode == "transaction-days" ? "150 Gün Ve Yukarısı" : "151 Ve Yukarısı" : range.A + "-" + range.B + " Gün" :
            range.A == int.MinValue ? "91 Ve Yukarısı Günü Gelmemiş" : Math.Abs(range.B) + "-" + Math.Abs(range.A) + " Günü Gelmemiş",
            null, null, range.A, range.B)).ToList();
        // Only transaction-days needs a band for dates after today, because its ranges start at 0;
        // the due-days ranges already cover every day count.
        if (mode == "transaction-days")
            bands.Add(new("future", "İleri Tarihli", today.AddDays(1), null, null, null));
        return [.. bands];
    }

    public static decimal[] Close(string mode, decimal balance, decimal[] raw, bool fifo)
    {
        // Works on a copy, so the caller's raw array is never changed; without FIFO this copy is
        // returned unchanged.
        var amounts = (decimal[])raw.Clone();
        if (!fifo)
            return amounts;
        if (mode == "transaction-days")
        {
            var sum = amounts.Sum();
            if (balance <= 0) Array.Clear(amounts);
            else if (sum > balance)
            {
                var excess = sum - balance;
                // Excess is removed from the band before last down to band 0, so the oldest day
                // range goes first and the future band last. Example: amounts 100 and 50 plus a
                // future 20 with balance 120 give an excess of 50, which is taken from the 50 and
                // leaves 100, 0 and 20.
                foreach (var i in Enumerable.Range(0, amounts.Length - 1).Reverse().Append(amounts.Length - 1))
                    if (excess > 0 && amounts[i] > 0)
                    {
                        var remove = Math.Min(excess, amounts[i]);
                        amounts[i] -= remove;
                        excess -= remove;
                    }
            }
            else if (sum != balance)
            {
                // Here the sum is below the balance. The future band is filled first, then bands
                // from index 0 forward keep their amounts until one exceeds what is left; that
                // band is capped and every band after it, up to the future band, is cleared.
                var rest = balance;
                var last = amounts.Length - 1;
                if (rest >= amounts[last]) rest -= amounts[last];
                else { amounts[last] = rest; rest = 0; Array.Clear(amounts, 0, last); }
                if (rest == 0) Array.Clear(amounts, 0, last);
                if (rest > 0)
                    for (var i = 0; i < last && rest > 0; i++)
                        if (rest >= amounts[i]) rest -= amounts[i];
                        else { amounts[i] = rest; rest = 0; Array.Clear(amounts, i + 1, last - i - 1); }
                else
                    for (var i = 0; i < amounts.Length; i++)
                        if (amounts[i] > 0) amounts[i] = 0;
            }
            return amounts;
        }

        if (balance <= 0)
        {
            // Only positive amounts are zeroed, and negative ones stay.
            for (var i = 0; i < amounts.Length; i++)
                if (amounts[i] > 0) amounts[i] = 0;
            return amounts;
        }
        var rest2 = balance;
        // due-days fills from band 0 upward, while month and week modes fill from the future band
        // back to the past band. Example in due-days with amounts 30, 50, 20 and balance 60: 30
        // stays, 50 becomes 30, and 20 becomes 0.
        var indexes = mode == "due-days" ? Enumerable.Range(0, amounts.Length) : Enumerable.Range(0, amounts.Length).Reverse();
        foreach (var i in indexes)
        {
            if (rest2 > amounts[i]) rest2 -= amounts[i];
            else { amounts[i] = rest2; rest2 = 0; }
        }
        return amounts;
    }

    public static (decimal Balance, decimal[] Raw, decimal[] Closed) Calculate(CustomerAgingAnalysisFilter f,
        DateTime today, IEnumerable<AgingMovement> movements)
    {
        Validate(f);
        today = today.Date;
        var bands = Bands(f.Mode, today);
        var amounts = new decimal[bands.Length];
        decimal balance = 0;
        // Movements with Direction 0 are skipped for both the balance and the bands.
        foreach (var m in movements.Where(m => m.Direction != 0))
        {
            // A movement lacking Debit or Credit leaves the balance unchanged, but its Debit can
            // still be banded.
            if (m.Debit.HasValue && m.Credit.HasValue) balance += m.Debit.Value - m.Credit.Value;
            // Due modes use the due date and fall back to the transaction date when no due date is
            // set.
            var date = f.Mode.StartsWith("transaction") ? m.Date : m.Due ?? m.Date;
            if (date.HasValue && m.Debit.HasValue)
                for (var i = 0; i < bands.Length; i++)
                {
                    var band = bands[i];
                    // Counts whole days from the date's day to today, so a past date gives a
                    // positive value.
                    var days = (today - date.Value.Date).Days;
                    var included = band.MinDays is null
                        ? (band.From is null || date.Value >= band.From) && (band.Until is null || date.Value < band.Until)
                        : days >= band.MinDays && days <= band.MaxDays;
                    // Replaces the inclusive From check so that a date on the last day of the
                    // tenth month is not counted in two bands.
                    if (f.Mode.EndsWith("months") && band.Field == "future")
                        included = band.From is not null && date.Value.Date > band.From;
                    if (included)
                        amounts[i] += m.Debit.Value;
                }
        }
        // Raw keeps the banded debits, and Closed is the separate array that Close returns for
        // them.
        return (balance, amounts, Close(f.Mode, balance, amounts, f.Fifo));
    }
}
