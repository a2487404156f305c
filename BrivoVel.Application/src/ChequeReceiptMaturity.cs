/*
 * Computes a weighted average maturity date for a cheque from account movements, then derives its
 * day offset from an average due date, optional interest and a formatted day count. It also finds
 * the latest status transition in a cheque or note history and flags out-of-order dates, and
 * defines records describing tracking queries.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class ChequeReceiptMaturity
{
    public static ChequeMaturityResult Calculate(
        DateTime today,
        DateTime averageDue,
        decimal total,
        IReadOnlyList<ChequeMaturityMovement> movements,
        decimal? monthlyRate)
    {
        // A negative net balance switches to crediting mode. Example: net 150 and total 100 give
        // remaining 100 and skipped 50.
        var unmatched = movements.Sum(item => item.Debit - item.Credit);
        var inverse = unmatched < 0;
        unmatched = Math.Abs(unmatched);
        var remaining = Math.Min(unmatched, total);
        var skipped = Math.Max(0, unmatched - total);
        decimal weightedDays = 0;
        decimal consumed = 0;
        // Newest movements come first, so the skipped excess is absorbed by the latest entries.
        foreach (var movement in movements.OrderByDescending(item => item.Date))
        {
            var amount = inverse ? movement.Credit : movement.Debit;
            if (inverse && amount <= 0) continue;
            if (remaining <= 0) continue;
            decimal matched;
            if (skipped > 0)
            {
                // Whole movements no larger than the skipped excess are passed over entirely.
                if (skipped > amount) { skipped -= amount; continue; }
                if (remaining > skipped)
                    matched = amount > skipped ? amount - skipped : amount;
                else if (inverse)
                    matched = amount - skipped > remaining ? amount - skipped - remaining : remaining;
                else
                    matched = amount > remaining ? amount - remaining : remaining;
                skipped = 0;
            }
            else matched = Math.Min(remaining, amount);
            if (matched <= 0) continue;
            remaining -= matched;
            // Each matched amount is weighted by its days from today, using DueDate or else Date.
            // Example: 100 due in 10 days adds 1000.
            weightedDays += matched * (decimal)((movement.DueDate ?? movement.Date).Date - today.Date).TotalDays;
            consumed += matched;
        }
        var maturity = today.Date;
        if (consumed != 0)
        {
            // Example: weightedDays 1500 over consumed 100 gives 15 days, added as 1,296,000,000
            // ms.
            var averageMilliseconds = (long)Math.Round((double)(weightedDays / consumed) * 86_400_000, MidpointRounding.AwayFromZero);
            maturity = maturity.AddMilliseconds(averageMilliseconds);
        }
        // The day count can be fractional or negative.
        var days = (decimal)(maturity - averageDue).TotalDays;
        var maturityDay = maturity.Date;
        var maturityDays = days;
        // Example: total 1000, rate 3 and days 10 give 1000/100*(3/30*10) = 10.00.
        var interest = monthlyRate is { } rate
            ? decimal.Round(total / 100 * (rate / 30 * days), 2, MidpointRounding.AwayFromZero)
            : (decimal?)null;
        var rounded = decimal.Round(days, 1, MidpointRounding.AwayFromZero);
        // With the tr-TR culture, 12.5 is formatted as "12,5".
        return new ChequeMaturityResult(maturityDay, maturityDays, interest, rounded.ToString("N1", CultureInfo.GetCultureInfo("tr-TR")));
    }
}

public sealed record ChequeStatusEvidence(
    int Id,
    DateTime? Date,
    int? NextStatus,
    bool Cheque,
    bool Note,
    int Type);

public sealed record ChequeStatusFinding(
    int? Expected,
    bool InvalidChronology,
    int MovementId);

public static class ChequeStatusReview
{
    public static ChequeStatusFinding Inspect(bool note, IEnumerable<ChequeStatusEvidence> evidence)
    {
        // Note mode also admits Type 16 rows whose NextStatus is 8.
        var history = evidence
            .Where(h => note ? h.Note || (h.Type == 16 && h.NextStatus == 8) : h.Cheque)
            .OrderBy(h => h.Id)
            .ToArray();
        // Entries with no date sort as earliest, and ties go to the higher Id.
        var latest = history
            .Where(h => h.NextStatus.HasValue)
            .OrderByDescending(h => h.Date ?? DateTime.MinValue)
            .ThenByDescending(h => h.Id)
            .FirstOrDefault();
        // Only the two highest-Id entries are compared, by calendar day.
        var invalid = history.Length >= 2 &&
            history[^1].Date.HasValue &&
            history[^2].Date.HasValue &&
            history[^1].Date!.Value.Date < history[^2].Date!.Value.Date;
        // With no entry having a NextStatus, Expected is null and MovementId is 0.
        return new(latest?.NextStatus, invalid, latest?.Id ?? 0);
    }
}

public sealed record ChequeTrackingFilter(
    DateOnly Date,
    int[] Types,
    int[] Statuses,
    int ProjectId = 0,
    string Visibility = "all",
    int InterestType = 2,
    bool Portfolio = true,
    bool Endorsed = true,
    bool Bank = true,
    bool Debt = true,
    bool SkipOverdue = true,
    int PersonId = 0,
    bool RemainingOnly = false);

public sealed record ChequeTrackingCommand(
    string Scope,
    string Version,
    string Action,
    int[] Ids,
    ChequeTrackingFilter Filter);
