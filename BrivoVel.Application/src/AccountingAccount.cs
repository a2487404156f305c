/*
 * Builds a yearly summary of an account's movements, one row per month. Currency maps each
 * movement to a code and folds the lira variants into "TRY". Currencies lists the other codes seen
 * up to a year. Monthly uses the same mapping to choose the rows behind its foreign columns, while
 * its lira columns total every row.
 */
namespace BrivoVel.Application;

public sealed record AccountingAccountMovement(
    DateTime Date, decimal Debit, decimal Credit, decimal ForeignAmount, int CurrencyId, string CurrencyCode);

public sealed record AccountingMonth(
    int Index, string Month, decimal Debit, decimal Credit, decimal Difference, decimal Balance,
    decimal ForeignDebit, decimal ForeignCredit, decimal ForeignDifference, decimal ForeignBalance);

public static class AccountingAccountRules
{
    /// <summary>
    /// Gives "TRY" for an id of zero or less, for a blank code with an id of at most 1, or for
    /// TRY/TL/YTL/TRL; otherwise it gives the trimmed uppercased code, or the id as text.
    /// </summary>
    private static string Currency(AccountingAccountMovement r) => r.CurrencyId <= 0 || (string.IsNullOrWhiteSpace(r.CurrencyCode) && r.CurrencyId <= 1) || new[] { "TRY", "TL", "YTL", "TRL" }.Contains((r.CurrencyCode ?? string.Empty).Trim().ToUpperInvariant()) ? "TRY" : string.IsNullOrWhiteSpace(r.CurrencyCode) ? r.CurrencyId.ToString() : r.CurrencyCode.Trim().ToUpperInvariant();
    /// <summary>
    /// Sorts by absolute foreign amount over rows with a nonzero debit or credit, largest first,
    /// with ties broken by ordinal code.
    /// </summary>
    public static string[] Currencies(IEnumerable<AccountingAccountMovement> rows, int year) =>
        rows.Where(r => r.Date.Year <= year && Currency(r) != "TRY").GroupBy(Currency).OrderByDescending(g => g.Sum(r => Math.Abs(r.ForeignAmount) * (r.Debit != 0 || r.Credit != 0 ? 1 : 0))).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).ToArray();
    public static AccountingMonth[] Monthly(IEnumerable<AccountingAccountMovement> movements, int year, string currency)
    {
        if (year < 1900 || year > 2100) throw new ArgumentException("Yıl 1900–2100 arasında olmalıdır.");
        // Earlier years feed only the carry-forward row at index 0.
        var all = movements.Where(r => r.Date.Year <= year).ToArray();
        var list = new List<AccountingMonth>();
        decimal balance = 0, foreignBalance = 0;
        string[] names = { "Devir", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK" };
        for (int i = 0; i <= 12; i++)
        {
            var all2 = all.Where(r => i == 0 ? r.Date.Year < year : r.Date.Year == year && r.Date.Month == i).ToArray();
            // Comparison is against the normalized code, so callers pass "USD", not " usd".
            var rows2 = all2.Where(r => Currency(r) == currency).ToArray();
            var debit = all2.Sum(r => r.Debit);
            var credit = all2.Sum(r => r.Credit);
            var fDebit = rows2.Where(r => r.Debit != 0).Sum(r => r.ForeignAmount);
            // A row that has both a debit and a credit counts only as a foreign debit.
            var fCredit = rows2.Where(r => r.Debit == 0 && r.Credit != 0).Sum(r => r.ForeignAmount);
            // Cumulative from the carry-forward: a carry of 100-40 gives 60, then January 10-30
            // gives 40.
            balance += debit - credit;
            foreignBalance += fDebit - fCredit;
            list.Add(new(i, names[i], debit, credit, debit - credit, balance, fDebit, fCredit, fDebit - fCredit, foreignBalance));
        }
        // Totals skip the carry-forward, but the balances remain closing values, so the result
        // always has 14 rows.
        var values = list.Skip(1).ToArray();
        list.Add(new(13, "Yıl Toplamı", values.Sum(r => r.Debit), values.Sum(r => r.Credit), values.Sum(r => r.Difference), balance,
            values.Sum(r => r.ForeignDebit), values.Sum(r => r.ForeignCredit), values.Sum(r => r.ForeignDifference), foreignBalance));
        return list.ToArray();
    }
}
