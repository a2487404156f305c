/*
 * Balances a journal posting's debit and credit lines. Method 1 rounds every amount to two
 * decimals and reports the leftover difference, rejecting it at or above the tolerance. Method 0
 * removes an imbalance under 0.05 by trimming amounts on the heavier side, then returns a zero
 * difference.
 */
namespace BrivoVel.Application;

public static class AccountingPostingRounding
{
    private static bool Vat(string code) => code.StartsWith("191") || code.StartsWith("391") || code.StartsWith("193") || code.StartsWith("392");
    private static bool Financial(string code) => code.StartsWith("100") || code.StartsWith("101") || code.StartsWith("102") || code.StartsWith("103") || code.StartsWith("108") || code.StartsWith("120") || code.StartsWith("121") || code.StartsWith("126") || code.StartsWith("320") || code.StartsWith("321") || code.StartsWith("326") || code.StartsWith("331") || code.StartsWith("335");
    private static bool Material(string code) => !Vat(code) && !Financial(code) && (code.StartsWith("15") || code.StartsWith("25") || code.StartsWith("6") || code.StartsWith("7"));

    public static PostingRoundingResult Apply(IReadOnlyList<PostingRoundingLine> source, int method, decimal tolerance)
    {
        var rows = source.ToArray();
        if (method == 1)
        {
            // decimal.Round without a mode uses banker's rounding, so 2.345 becomes 2.34 and 2.355
            // becomes 2.36.
            rows = rows.Select(l => l with { Debit = decimal.Round(l.Debit, 2), Credit = decimal.Round(l.Credit, 2) }).ToArray();
            var difference = decimal.Round(rows.Sum(l => l.Debit - l.Credit), 2);
            // A zero difference always passes, but a 0.01 difference fails a 0.01 tolerance
            // because equality counts as exceeding.
            if (difference != 0 && Math.Abs(difference) >= tolerance)
                throw new ArgumentException("Muhasebe yuvarlama farkı şirket toleransını aşıyor.");
            return new PostingRoundingResult(rows, difference);
        }
        if (method != 0)
            throw new ArgumentException("Muhasebe yuvarlama metodu geçersiz.");
        var before = rows.Sum(l => l.Debit - l.Credit);
        if (before == 0) return new PostingRoundingResult(rows, 0);
        if (Math.Abs(before) >= 0.05m)
            throw new ArgumentException("Muhasebe fişi farkı kusurat düzeltme sınırını aşıyor.");
        // A positive sum means debits are heavy, so only debit amounts are reduced; otherwise only
        // credits are.
        var debit = before > 0;
        var indexes = Enumerable.Range(0, rows.Length)
            .Where(i => debit ? rows[i].Debit > 0 : rows[i].Credit > 0)
            .ToArray();
        // Lines are tried in this order: material lines, largest amount first; then any non-VAT,
        // non-financial line in source order; then any non-VAT line. VAT lines are never adjusted.
        var target = indexes.Where(i => Material(rows[i].Code)).OrderByDescending(i => Math.Abs(rows[i].Debit + rows[i].Credit)).ToArray();
        if (target.Length == 0) target = indexes.Where(i => !Vat(rows[i].Code) && !Financial(rows[i].Code)).ToArray();
        if (target.Length == 0) target = indexes.Where(i => !Vat(rows[i].Code)).ToArray();
        var remaining = Math.Abs(before);
        foreach (var i in target)
        {
            if (remaining <= 0) break;
            var current = debit ? rows[i].Debit : rows[i].Credit;
            // This is the fractional part of the amount. With an excess of 0.03, a debit of 100.02
            // drops to 100.00 and a later 50.50 drops to 50.49.
            var cents = current - decimal.Truncate(current);
            if (cents <= 0) continue;
            var adjust = Math.Min(cents, remaining);
            rows[i] = debit ? rows[i] with { Debit = current - adjust } : rows[i] with { Credit = current - adjust };
            remaining -= adjust;
        }
        // Whole-number amounts leave part of the excess unabsorbed, so the rest is taken from the
        // first target line that stays non-negative.
        if (debit ? rows.Sum(l => l.Debit - l.Credit) > 0 : rows.Sum(l => l.Debit - l.Credit) < 0)
        {
            foreach (var i in target)
            {
                var current = debit ? rows[i].Debit : rows[i].Credit;
                if (current - remaining >= 0)
                {
                    rows[i] = debit ? rows[i] with { Debit = current - remaining } : rows[i] with { Credit = current - remaining };
                    break;
                }
            }
        }
        // This throws when there is no target line, or when no target line could absorb the
        // remainder.
        if (rows.Sum(l => l.Debit - l.Credit) != 0)
            throw new ArgumentException("Kaynak kusurat düzeltmesi dengeli fiş üretmedi.");
        return new PostingRoundingResult(rows, 0);
    }
}
