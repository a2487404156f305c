/*
 * Builds a customer account statement over a date range from a set of movements. Calculate first
 * calls Validate, then splits the movements at the start of the From day into earlier and
 * in-period rows. From the earlier rows it emits one opening line per currency. It then adds a
 * line for each in-period movement with running balances. The result carries the opening total,
 * in-period debit and credit sums, and the closing balance.
 */
namespace BrivoVel.Application;

public sealed record CustomerStatementLine(int Id, DateTime Date, string Number, string Type, string Description, decimal Debit, decimal Credit, decimal Balance, string Currency, decimal CurrencyDebit, decimal CurrencyCredit, decimal CurrencyBalance, decimal ReportDebit, decimal ReportCredit, decimal ReportBalance, bool Opening = false);
public sealed record CustomerStatementResult(IReadOnlyList<CustomerStatementLine> Items, decimal Opening, decimal Debit, decimal Credit, decimal Closing);

public static class CustomerStatementRules
{
    public static void Validate(CustomerStatementFilter filter)
    {
        if (filter.CustomerId <= 0) throw new ArgumentException("Ekstre için bir cari seçin.");
        // To may not be DateOnly.MaxValue because Calculate adds a day to it, and AddDays(1) would
        // throw there.
        if (filter.From.Year < 1753 || filter.To.Year < 1753 || filter.From > filter.To || filter.To == DateOnly.MaxValue) throw new ArgumentException("Geçerli bir tarih aralığı seçin; başlangıç tarihi bitişten sonra olamaz.");
        if (filter.Visibility is not ("all" or "normal" or "hidden")) throw new ArgumentException("Belge görünümü geçersiz.");
        if (filter.Departments?.Length > 500 || filter.Departments?.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 100) == true) throw new ArgumentException("Bölüm seçimi geçersiz.");
    }
    public static CustomerStatementResult Calculate(CustomerStatementFilter filter, IEnumerable<CustomerStatementMovement> movements)
    {
        Validate(filter);
        // until is an exclusive bound at midnight after To, so movements at any time on the To day
        // are included.
        var start = filter.From.ToDateTime(TimeOnly.MinValue); var until = filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Ordering by Id after Date keeps running balances stable for movements sharing a
        // timestamp.
        var rows = movements.Where(m => m.Date < until).OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
        var previous = rows.Where(m => m.Date < start).ToArray();
        var inPeriod = rows.Where(m => m.Date >= start).ToArray();
        // Only the local Debit-Credit sum is reported as the opening, but the currency and report
        // running balances also start from their earlier sums.
        var opening = previous.Sum(m => m.Debit - m.Credit); var currentBalance = opening; var currentCurrencyBalance = previous.Sum(m => m.CurrencyDebit - m.CurrencyCredit); var currentReportBalance = previous.Sum(m => m.ReportDebit - m.ReportCredit);
        var result = new List<CustomerStatementLine>();
        // Opening lines appear when the earlier local balance is non-zero or nothing falls in the
        // period, with one per currency group even if that group nets to zero.
        if (opening != 0 || inPeriod.Length == 0)
            foreach (var g in previous.GroupBy(m => m.Currency).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var originalBalance = g.Sum(m => m.Debit - m.Credit);
                var foreignBalance = g.Sum(m => m.CurrencyDebit - m.CurrencyCredit);
                // An opening line is dated the day before the first in-period movement, or at
                // start when the period is empty.
                var date = inPeriod.Length == 0 ? start : inPeriod[0].Date.AddDays(-1);
                // Opening lines get Ids -1, -2 and so on, and report columns are zero. The sign of
                // the foreign balance picks the column: a foreign balance of -50 with a local one
                // of -1500 gives Credit 1500 and CurrencyCredit 50.
                result.Add(new CustomerStatementLine(-result.Count - 1, date, "", "Devir", "Devir." + g.Key, foreignBalance > 0 ? originalBalance : 0, foreignBalance > 0 ? 0 : -originalBalance, originalBalance, g.Key, foreignBalance > 0 ? foreignBalance : 0, foreignBalance > 0 ? 0 : -foreignBalance, foreignBalance, 0, 0, 0, true));
            }
        // Running balances accumulate across all currencies and are not kept per currency.
        foreach (var m in inPeriod) { currentBalance += m.Debit - m.Credit; currentCurrencyBalance += m.CurrencyDebit - m.CurrencyCredit; currentReportBalance += m.ReportDebit - m.ReportCredit; result.Add(new(m.Id, m.Date, m.Number, m.Type, m.Description, m.Debit, m.Credit, currentBalance, m.Currency, m.CurrencyDebit, m.CurrencyCredit, currentCurrencyBalance, m.ReportDebit, m.ReportCredit, currentReportBalance)); }
        // Closing equals opening plus in-period debits minus credits.
        return new CustomerStatementResult(result, opening, inPeriod.Sum(m => m.Debit), inPeriod.Sum(m => m.Credit), currentBalance);
    }
}
