/*
 * Derives voucher amounts and makes accounting lines balance. Balance rounds lines to cents and
 * validates them. Its local Adjust then shifts the largest debit and credit lines by small
 * rounding differences, first to equalise the two sides and then to match the requested total. It
 * throws if the voucher still does not balance.
 */
using BrivoVel.Application;
using System.Buffers;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record SourceAccountingLine(
    int AccountId,
    decimal Debit,
    decimal Credit,
    int ProjectId,
    int CostCenterId,
    int CurrencyId,
    decimal Rate,
    decimal ForeignAmount);

public static class DekontAccountingRules
{
    /// <summary>
    /// The TRY amount wins when present and non-zero; otherwise the amount is used, and debit plus
    /// credit only when that is null; the result is rounded to cents.
    /// </summary>
    public static decimal Amount(decimal? tryAmount, decimal? amount, decimal debit, decimal credit)
        => decimal.Round(tryAmount is null || tryAmount == 0 ? amount ?? debit + credit : tryAmount.Value, 2, MidpointRounding.AwayFromZero);

    public static List<SourceAccountingLine> Balance(IEnumerable<SourceAccountingLine> source, decimal total)
    {
        var rows = source.Select(l => l with
        {
            Debit = decimal.Round(l.Debit, 2, MidpointRounding.AwayFromZero),
            Credit = decimal.Round(l.Credit, 2, MidpointRounding.AwayFromZero)
        }).ToList();
        if (rows.Count == 0 || rows.Any(l => l.AccountId <= 0 || l.Debit < 0 || l.Credit < 0 || l.Debit > 0 && l.Credit > 0))
        {
            throw new ArgumentException("Muhasebe satırları geçersiz.");
        }

        // Rounding gaps go to the largest debit and the largest credit line; on ties the first
        // such line is chosen.
        var debitIndex = rows.IndexOf(rows.MaxBy(l => l.Debit)!);
        var creditIndex = rows.IndexOf(rows.MaxBy(l => l.Credit)!);
        var difference = rows.Sum(l => l.Debit - l.Credit);
        // Example: debits 100.00 and 50.01 against a credit of 150.00 leave 0.01, so the 100.00
        // debit becomes 99.99.
        if (difference > 0)
        {
            Adjust(debitIndex, true, difference);
        }
        else if (difference < 0)
        {
            Adjust(creditIndex, false, -difference);
        }

        var total2 = decimal.Round(total, 2, MidpointRounding.AwayFromZero);
        // A positive total pulls each side toward it within the same tolerance; a negative
        // difference raises the line.
        if (total2 > 0)
        {
            Adjust(
                debitIndex,
                true,
                rows.Sum(l => l.Debit) - total2);
            Adjust(
                creditIndex,
                false,
                rows.Sum(l => l.Credit) - total2);
        }

        if (rows.Sum(l => l.Debit - l.Credit) != 0 || rows.Sum(l => l.Debit) <= 0)
        {
            throw new ArgumentException("Muhasebe fişi dengeli değil.");
        }

        return rows;

        void Adjust(int index, bool isDebit, decimal difference)
        {
            var line = rows[index];
            var amount = (isDebit ? line.Debit : line.Credit) - difference;
            // Differences above 0.05, or ones that would make the line negative, are ignored,
            // leaving the final check to reject the voucher.
            if (difference != 0 && Math.Abs(difference) <= 0.05m && amount >= 0)
            {
                rows[index] = isDebit ? line with { Debit = amount } : line with { Credit = amount };
            }
        }
    }
}
