/*
 * Builds a customer account totals result from buckets that are already grouped. The year and the
 * buckets are validated first. The same buckets are then folded into twelve month rows with a
 * running balance and into per-type totals ranked by volume. The grand totals are taken from the
 * month rows.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

/// <summary>Customer account totals: month aggregation, document type ranking and fiscal-year validation.</summary>
public static class CustomerAccountTotalsRules
{
    /// <summary>
    /// Build indexes this array by month - 1, so entries must stay in month order.
    /// </summary>
    private static readonly string[] MonthNames =
        ["OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"];

    /// <exception cref="CardRuleException">Invalid or unavailable fiscal year.</exception>
    public static void ValidateYear(int year, int companyYear)
    {
        // This is a range check only. The two years are not compared with each other, so any pair
        // within 1753–9998 passes.
        if (companyYear is < 1753 or > 9998 || year is < 1753 or > 9998)
        {
            throw new CardRuleException("Geçerli yıl seçin.");
        }
    }

    /// <exception cref="CardRuleException">Invalid buckets.</exception>
    public static CustomerAccountTotals Build(int year, int companyYear, IReadOnlyList<CustomerAccountBucket> buckets, bool demo = false)
    {
        ValidateYear(year, companyYear);
        // One bad bucket rejects the whole set; zero counts and negative amounts pass.
        if (buckets.Any(b => b.Month is < 1 or > 12 || b.Count < 0))
        {
            throw new CardRuleException("Hesap toplamı verisi geçersiz.", 503);
        }

        decimal running = 0;
        List<CustomerMonthlyTotal> months = [];
        // Every month gets a row even with no buckets, which gives zeros and carries the running
        // total forward.
        for (var month = 1; month <= 12; month++)
        {
            var current = buckets.Where(b => b.Month == month).ToArray();
            var debit = current.Sum(b => b.Debit);
            var credit = current.Sum(b => b.Credit);
            // For example, debit 100 and credit 40 give balance 60 and running 60; a next month
            // with 10 and 30 gives -20 and running 40.
            var balance = debit - credit;
            running += balance;
            months.Add(new(month, month, MonthNames[month - 1], current.Sum(b => b.Count), debit, credit, balance, running));
        }

        var documents = buckets.GroupBy(b => b.Type).Select(g =>
        {
            var debit = g.Sum(b => b.Debit);
            var credit = g.Sum(b => b.Credit);
            // The first non-blank TypeName in bucket order names the group; if there is none, the
            // label shows the type id.
            var name = g.Select(b => b.TypeName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? $"Hareket Türü #{g.Key}";
            return new CustomerDocumentTotal(g.Key, name, g.Sum(b => b.Count), debit, credit, debit + credit, debit - credit);
        }).OrderByDescending(d => d.Volume).ThenBy(d => d.Id).ToArray();
        var debitTotal = months.Sum(m => m.Debit);
        var creditTotal = months.Sum(m => m.Credit);
        // The empty array and "TRY" are the same in every result, and the net total is debit minus
        // credit.
        return new(year, companyYear, [], "TRY", months, documents, debitTotal, creditTotal, debitTotal - creditTotal, months.Sum(m => m.Count), demo);
    }
}
