/*
 * Validates up to 1000 lines, turns each line's debit or credit into a rate-converted TryAmount
 * rounded to two places, and sums those separately for debit and credit lines. When the rounded
 * difference is nonzero but within 0.05, the largest line on the heavier side absorbs it before
 * totals are recomputed. OppositeAmount converts a TryAmount back through a rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record DekontAmount(int CurrencyId, decimal Rate, decimal Debit, decimal Credit);
public sealed record DekontCalculated(decimal Debit, decimal Credit, decimal Rate, decimal ForeignAmount, decimal TryAmount);
public sealed record DekontTotals(IReadOnlyList<DekontCalculated> Lines, decimal Debit, decimal Credit, decimal Difference);
public static class DekontRules
{
    public static readonly string[] LineTypes = ["Cari Hesap","Kasa","Banka","Muhasebe Hesabı","Malzeme","Hizmet","Personel","Kredi Kartı"];
    /// <summary>
    /// Rounds half away from zero to two places, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    public static DekontTotals Calculate(IReadOnlyList<DekontAmount> input)
    {
        // An empty list passes and yields zero totals.
        if (input is null || input.Count > 1000) throw new ArgumentException("En fazla 1000 dekont satırı hesaplanabilir.");
        var calculated = new List<DekontCalculated>();
        foreach (DekontAmount line in input)
        {
            // A line may have both sides zero, giving zero amounts.
            if (line is null || line.CurrencyId < 1 || line.Rate < 0 || line.Debit < 0 || line.Credit < 0 || line.Debit > 0 && line.Credit > 0)
                throw new ArgumentException("Satırda yalnız borç veya alacak kullanılabilir; tutar ve kur negatif olamaz.");
            // A zero rate counts as 1, and currency 1 ignores the rate entirely.
            decimal rate = line.CurrencyId == 1 || line.Rate == 0 ? 1 : line.Rate;
            // Only currency 1 amounts are rounded up front; others keep full precision, so 10 at
            // rate 32.456 gives TryAmount 324.56.
            decimal debit = line.CurrencyId == 1 ? Round(line.Debit) : line.Debit;
            decimal credit = line.CurrencyId == 1 ? Round(line.Credit) : line.Credit;
            calculated.Add(new DekontCalculated(debit, credit, rate, debit + credit, Round((debit + credit) * rate)));
        }
        decimal debitTotal = calculated.Where(l => l.Debit > 0).Sum(l => l.TryAmount);
        decimal creditTotal = calculated.Where(l => l.Credit > 0).Sum(l => l.TryAmount);
        decimal difference = Round(debitTotal - creditTotal);
        // Example: debit total 100.03 and credit total 100.00 give 0.03, so the largest debit line
        // drops by 0.03.
        if (difference != 0 && Math.Abs(difference) <= 0.05m)
        {
            int index = -1;
            decimal largest = -1;
            for (int i = 0; i < calculated.Count; i++)
                if ((difference > 0 ? calculated[i].Debit > 0 : calculated[i].Credit > 0) && calculated[i].TryAmount > largest) { largest = calculated[i].TryAmount; index = i; }
            // Skips the adjustment when the chosen line is smaller than the difference, so it
            // never goes negative.
            if (index >= 0 && largest >= Math.Abs(difference))
            {
                DekontCalculated item = calculated[index];
                decimal adjusted = Round(item.TryAmount - Math.Abs(difference));
                // The index matches input because lines were added in order; non-1 currencies
                // change only TryAmount.
                calculated[index] = input[index].CurrencyId == 1
                    ? item with { TryAmount = adjusted, Debit = item.Debit > 0 ? adjusted : 0, Credit = item.Credit > 0 ? adjusted : 0, ForeignAmount = adjusted }
                    : item with { TryAmount = adjusted };
            }
        }
        // Difference can stay nonzero when it exceeds 0.05 or no line qualified.
        debitTotal = calculated.Where(l => l.Debit > 0).Sum(l => l.TryAmount);
        creditTotal = calculated.Where(l => l.Credit > 0).Sum(l => l.TryAmount);
        return new DekontTotals(calculated, debitTotal, creditTotal, Round(debitTotal - creditTotal));
    }
    public static decimal OppositeAmount(decimal previousTryAmount, int currencyId, decimal rate)
    {
        if (previousTryAmount < 0 || currencyId < 1 || rate < 0) throw new ArgumentException("Tutar veya kur geçersiz.");
        // No rounding: 324.56 at rate 32.456 returns 10.
        return currencyId == 1 ? previousTryAmount : previousTryAmount / (rate == 0 ? 1 : rate);
    }
}
