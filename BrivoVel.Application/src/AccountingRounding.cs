/*
 * Builds a plan for balancing journal lines whose debit and credit totals differ by a small
 * amount. Calculate works in one of two modes. Method 1 rounds every amount to two places and, if
 * the leftover gap is under the tolerance, reports it as an amount to add. Method 0 shaves
 * fractional parts off lines on the heavier side. Candidates uses the code-prefix classifiers to
 * choose which lines may change, and the returned plan holds the adjusted lines, the gap before
 * and after, and a status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>Yevmiye satırı özeti.</summary>
public sealed record AccountingRoundingLine(int Id, string Code, decimal Debit, decimal Credit);

/// <summary>Yuvarlama planı.</summary>
public sealed record AccountingRoundingPlan(AccountingRoundingLine[] Lines, decimal Before,
    decimal After, decimal Added, bool AddDebit, string Status);

public static class AccountingRoundingRules
{
    /// <summary>
    /// Debits minus credits over all lines, rounded to four places, so a positive result means the
    /// debits are heavier and an empty input gives zero.
    /// </summary>
    public static decimal Difference(IEnumerable<AccountingRoundingLine> lines) =>
        Math.Round(lines.Sum(l => l.Debit - l.Credit), 4);

    private static bool Tax(string c) => new[] { "191", "391", "193", "392" }.Any(c.StartsWith);
    private static bool Financial(string c) => new[] { "100", "101", "102", "103", "108", "120", "121", "126",
        "320", "321", "326", "331", "335" }.Any(c.StartsWith);
    /// <summary>
    /// A code counts as goods only if it is non-empty, has one of these prefixes, and matches no
    /// tax or financial prefix.
    /// </summary>
    private static bool Goods(string c) => c.Length > 0 && !Tax(c) && !Financial(c) &&
        new[] { "15", "25", "6", "7" }.Any(c.StartsWith);

    /// <summary>
    /// Returns indexes of lines with a positive amount on the requested side. Goods lines come
    /// first, ordered by largest debit plus credit. Without them it returns lines that are neither
    /// tax nor financial, then any non-tax line, and the result may be empty.
    /// </summary>
    private static int[] Candidates(AccountingRoundingLine[] lines, bool debit)
    {
        var open = Enumerable.Range(0, lines.Length)
            .Where(i => debit ? lines[i].Debit > decimal.Zero : lines[i].Credit > decimal.Zero).ToArray();

        var goods = open.Where(i => Goods(lines[i].Code))
            .OrderByDescending(i => Math.Abs(lines[i].Debit + lines[i].Credit)).ToArray();
        if (goods.Length > 0) return goods;

        var safe = open.Where(i => !Tax(lines[i].Code) && !Financial(lines[i].Code)).ToArray();
        return safe.Length > 0 ? safe : open.Where(i => !Tax(lines[i].Code)).ToArray();
    }

    public static AccountingRoundingPlan Calculate(IEnumerable<AccountingRoundingLine> input,
        int method, decimal tolerance)
    {
        // Only methods 0 and 1 are accepted.
        if (method is < 0 or > 1) throw new ArgumentException("Yuvarlama yöntemi geçersiz.");

        var lines = input.ToArray();
        var before = Difference(lines);
        var added = decimal.Zero;
        var addDebit = false;
        var status = "Fark yok";

        if (method == 1)
        {
            lines = lines.Select(l => l with
            {
                Debit = Math.Round(l.Debit, 2),
                Credit = Math.Round(l.Credit, 2)
            }).ToArray();
            var difference = Math.Round(Difference(lines), 2);
            if (difference != decimal.Zero)
            {
                // The comparison is strict: a rounded gap of -0.01 with tolerance 0.05 sets added
                // to 0.01 on the debit side, while a gap equal to the tolerance is only reported.
                if (Math.Abs(difference) < tolerance)
                {
                    added = Math.Abs(difference);
                    addDebit = difference < decimal.Zero;
                    status = "Yuvarlama farkı eklenecek";
                }
                else status = "Fark toleransı aşıyor; yalnız iki hane yuvarlama uygulanır";
            }
            else status = "İki hane yuvarlama";
        }
        else if (before != decimal.Zero)
        {
            var need = Math.Abs(before);
            var debit = before > decimal.Zero;
            // Gaps of 0.05 or more leave the lines unchanged.
            if (need >= 0.05m)
                status = "Fark çok yüksek";
            else
            {
                var remaining = need;
                // With before at 0.03, a goods debit of 100.02 loses its 0.02 fraction, and the
                // next candidate of 50.50 gives up the remaining 0.01 to become 50.49.
                foreach (var index in Candidates(lines, debit))
                {
                    if (remaining <= decimal.Zero) break;
                    var value = debit ? lines[index].Debit : lines[index].Credit;
                    var fraction = value - decimal.Truncate(value);
                    if (fraction <= decimal.Zero) continue;

                    var used = Math.Min(fraction, remaining);
                    var next = value - used;
                    if (next < decimal.Zero) continue;
                    lines[index] = debit ? lines[index] with { Debit = next } : lines[index] with { Credit = next };
                    remaining -= used;
                }

                var after = Difference(lines);
                var improper = debit ? after > decimal.Zero : after < decimal.Zero;
                if (improper)
                {
                    // Removes the remaining gap from the first candidate that stays
                    // non-negative; at most one line changes here.
                    foreach (var index in Candidates(lines, debit))
                    {
                        var value = (debit ? lines[index].Debit : lines[index].Credit) - Math.Abs(after);
                        if (value < decimal.Zero) continue;
                        lines[index] = debit ? lines[index] with { Debit = value } : lines[index] with { Credit = value };
                        break;
                    }
                }

                // Zero is tested on the four-place difference, so any residue leaves the gap
                // reported as not closed.
                status = Difference(lines) == decimal.Zero ? "Fark kapatılacak" : "Fark kapatılamadı";
            }
        }

        var currentDifference = Difference(lines);
        // Signed so that After includes the planned addition: a gap of -0.01 with a 0.01 debit
        // addition gives an After of zero.
        var addition = added == decimal.Zero ? decimal.Zero : addDebit ? added : -added;
        return new AccountingRoundingPlan(lines, before, currentDifference + addition, added, addDebit, status);
    }
}
