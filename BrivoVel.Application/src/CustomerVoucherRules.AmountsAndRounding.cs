/*
 * Checks customer voucher type codes, works out a voucher line's local debit, credit, signed
 * amount, currency amount and sign, totals lines, and splits an exchange-rate difference into gain
 * and loss. It also clears a small debit-minus-credit imbalance by lowering amounts on chosen
 * rows. Calculate and Total both check the type with Demand first. DistributeRounding picks its
 * target rows with the account-prefix checks at the end.
 */
namespace BrivoVel.Application;

public static class CustomerVoucherRules
{
    public static IReadOnlyList<CustomerVoucherRoundingChange> DistributeRounding(IReadOnlyList<CustomerVoucherRoundingRow> rows)
    {
        // A positive difference means debit exceeds credit, so debit amounts are lowered; a
        // negative one means credit amounts are lowered.
        var difference = rows.Sum(r => r.Debit - r.Credit);
        if (difference == 0)
        {
            return Array.Empty<CustomerVoucherRoundingChange>();
        }

        // Only imbalances below 0.05 are absorbed: 0.049 is spread, while 0.05 or -0.05 throws.
        if (Math.Abs(difference) >= 0.05m)
        {
            throw new ArgumentException("Muhasebe yuvarlama farkı kaynak toleransını aşıyor.");
        }

        var debit = difference > 0;
        decimal Amount(CustomerVoucherRoundingRow r) => debit ? r.Debit : r.Credit;
        var lines = rows.Where(r => Amount(r) > 0).ToList();
        // Rows are picked in order of preference: bill/trade-prefixed rows, largest first;
        // otherwise rows that are neither temporary-cash nor cash/bank; otherwise any row that is
        // not temporary-cash.
        var billTrade = lines.Where(r => IsBillTrade(r.Code)).OrderByDescending(r => Math.Abs(r.Debit + r.Credit)).ToList();
        var temporary = lines.Where(r => !IsTemporaryCash(r.Code) && !IsCashBank(r.Code)).ToList();
        lines = billTrade.Count > 0 ? billTrade : temporary.Count > 0 ? temporary : lines.Where(r => !IsTemporaryCash(r.Code)).ToList();
        var remaining = Math.Abs(difference);
        var changes = new Dictionary<int, decimal>();
        foreach (var row in lines)
        {
            var current = Amount(row);
            // Fractional parts are trimmed first. With a 0.03 debit excess and rows 100.02 and
            // 50.05 in that order, the first becomes 100.00 (remaining 0.01) and the second
            // becomes 50.04.
            var fraction = Math.Min(remaining, current - decimal.Truncate(current));
            if (fraction <= 0)
            {
                continue;
            }

            // The stored value is the row's new amount, not the amount taken off.
            changes[row.Id] = current - fraction;
            remaining -= fraction;
            if (remaining == 0)
            {
                break;
            }
        }

        if (remaining > 0)
        {
            // If trimming fractions is not enough, the rest comes from the first row whose current
            // or already trimmed amount covers it. Rows 10.00 and 5.00 with 0.02 left make the
            // first 9.98. It throws if no row qualifies, including when the list is empty.
            var target = lines.FirstOrDefault(r => changes.GetValueOrDefault(r.Id, Amount(r)) >= remaining) ?? throw new ArgumentException("Yuvarlama farkı için uygun kaynak hesap satırı yok.");
            changes[target.Id] = changes.GetValueOrDefault(target.Id, Amount(target)) - remaining;
        }

        // Each change carries the row id, true when the debit side was changed, and the new
        // amount.
        return changes.Select(r => new CustomerVoucherRoundingChange(r.Key, debit, r.Value)).ToArray();
    }

    public static readonly int[] Types = [2, 6, 11, 16, 85, 90, 91];
    public static void Demand(int type)
    {
        if (!Types.Contains(type))
        {
            throw new ArgumentException("Cari fiş türü geçersiz.");
        }
    }

    /// <summary>
    /// Type 85 takes debit and credit as given, and its rate is not checked. Types 2, 6, 11 and 16
    /// derive one side as amount divided by rate. Types 90 and 91 derive amount as (debit - credit)
    /// times rate.
    /// </summary>
    public static CustomerVoucherAmounts Calculate(int type, int currency, decimal rate, decimal amount, decimal debit, decimal credit, decimal foreignAmount, int status)
    {
        Demand(type);
        if (status is not (0 or 1) || currency <= 0 || currency > short.MaxValue || debit < 0 || credit < 0)
        {
            throw new ArgumentException("Borç, alacak, döviz veya belge durumu geçersiz.");
        }

        if (type == 85)
        {
            if (currency <= 1 || debit + credit <= 0 || debit > 0 && credit > 0)
            {
                throw new ArgumentException("Kur farkı için dövizli hesap ve tek yönlü pozitif TRY tutarı girin.");
            }

            // Amount is the one positive side. Sign is -1 for debit and 1 for credit.
            return new CustomerVoucherAmounts(debit, credit, debit + credit, 0m, debit > 0 ? -1 : 1);
        }

        if (rate <= 0)
        {
            throw new ArgumentException("Döviz kuru sıfırdan büyük olmalıdır.");
        }

        if (type is 2 or 6 or 11 or 16)
        {
            if (amount <= 0)
            {
                throw new ArgumentException("Fiş tutarı sıfırdan büyük olmalıdır.");
            }

            // Example: type 2 with amount 300 and rate 30 gives credit 10 and debit 0. For a
            // currency above 1, that credit is multiplied back to 300.
            debit = type is 11 or 16 ? amount / rate : 0;
            credit = type is 2 or 6 ? amount / rate : 0;
        }
        else
        {
            if (debit + credit <= 0)
            {
                throw new ArgumentException("Borç veya alacak tutarı girin.");
            }

            amount = (debit - credit) * rate;
        }

        // Any nonzero status gives sign 0. Otherwise debit wins when both sides are positive.
        var sign = status != 0 ? 0 : debit > 0 ? -1 : credit > 0 ? 1 : type >= 10 && type != 90 ? -1 : 0;
        // Foreign currencies record foreignAmount when it is positive, else debit plus credit in
        // foreign units. Currency 1 records 0.
        var currencyAmount = currency > 1 ? foreignAmount > 0 ? foreignAmount : debit + credit : 0;
        return new(currency > 1 ? debit * rate : debit, currency > 1 ? credit * rate : credit, amount, currencyAmount, sign);
    }

    public static decimal Total(int type, IEnumerable<CustomerVoucherAmounts> lines)
    {
        Demand(type);
        // Type 91 must sum to exactly zero before rounding. The total is rounded to two places
        // with banker's rounding, so 10.125 becomes 10.12.
        var total = lines.Sum(l => l.Amount);
        if (type == 91 && total != 0)
        {
            throw new ArgumentException("Virman fişinde borç ve alacak karşı hesapları tam olarak dengelenmelidir.");
        }

        return Math.Round(total, 2, MidpointRounding.ToEven);
    }

    public static (decimal Gain, decimal Loss, decimal Foreign) Exchange(decimal foreignBalance, decimal localBalance, decimal rate)
    {
        if (rate <= 0)
        {
            throw new ArgumentException("Fiş tarihinde geçerli döviz kuru bulunamadı.");
        }

        // Example: balance 100 at rate 31.5 gives 3150. Against a local 3100 that is gain 50 and
        // loss 0. Foreign is returned unrounded.
        var foreign = foreignBalance * rate;
        var difference = foreign - localBalance;
        return (Math.Round(Math.Max(0, difference), 2, MidpointRounding.ToEven),
            Math.Round(Math.Max(0, -difference), 2, MidpointRounding.ToEven), foreign);
    }
    internal static bool IsTemporaryCash(string c) => new[] { "191", "391", "193", "392" }.Any(c.StartsWith);
    internal static bool IsCashBank(string c) => new[] { "100", "101", "102", "103", "108", "120", "121", "126", "320", "321", "326", "331", "335" }.Any(c.StartsWith);
    /// <summary>
    /// Matching is by code prefix. Codes in the temporary-cash or cash/bank lists never count as
    /// bill/trade.
    /// </summary>
    internal static bool IsBillTrade(string c) => !IsTemporaryCash(c) && !IsCashBank(c) && new[] { "15", "25", "6", "7" }.Any(c.StartsWith);
}
