using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record CustomerFinancialMovement(
    int Id, DateTime? Date, DateTime? DueDate, decimal Debit, decimal Credit, decimal Amount,
    decimal OpenAmount, decimal ForeignAmount, decimal ExchangeRate, int Direction,
    string Currency, string Number, string Description, int Type, string TypeName = "");

public sealed record CustomerAgingLine(
    int Id, DateTime Date, DateTime DueDate, string Number, string Description, int Type, string Currency,
    decimal Amount, decimal OpenAmount, decimal ForeignAmount, decimal OpenForeignAmount,
    int TermDays, int DifferenceDays, decimal RunningOpen, string TypeName = "");

public static class CustomerFinancialRules
{
    /// <summary>
    /// Finds the amount-weighted average due date of the outstanding balance, returned as a date
    /// with no time part. It walks rows newest first, taking debits when the net is positive and
    /// credits when it is negative, until the absolute net is covered. Each applied amount is
    /// weighted by its days from today; for example, net 300 with a newest debit of 200 due in 10
    /// days and an older one due 20 days ago gives 200*10 + 100*(-20) = 0, so today.
    /// </summary>
    public static DateTime AverageDue(IReadOnlyList<CustomerFinancialMovement> movements, DateTime today)
    {
        today = today.Date;
        var net = movements.Sum(r => r.Debit - r.Credit);
        var pending = Math.Abs(net);
        // A zero net has no balance to average and would divide by zero below.
        if (pending == 0) return today;
        decimal sum = 0;
        foreach (var row in movements.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id))
        {
            var part = net > 0 ? row.Debit : row.Credit;
            if (part <= 0 || pending <= 0) continue;
            var applied = Math.Min(part, pending);
            // The due date falls back to the row date, then to today, so undated rows weigh zero
            // days.
            sum += applied * ((row.DueDate ?? row.Date ?? today) - today).Days;
            pending -= applied;
        }
        // Dropping the time floors fractional days to the earlier date, so -0.5 days gives
        // yesterday.
        return today.AddDays((double)(sum / Math.Abs(net))).Date;
    }

    public static CustomerAgingLine[] Aging(IReadOnlyList<CustomerFinancialMovement> movements, DateTime today, bool automatic = true)
    {
        today = today.Date;
        var rows = movements.Where(r => r.Direction != 0).ToArray();
        var net = rows.Sum(r => r.Debit - r.Credit);
        var invoices = rows.Where(r => r.Debit > 0).Sum(r => r.OpenAmount);
        // In automatic mode, open invoices beyond the positive net count as unallocated credit;
        // for example, 1000 open with net 600 leaves 400 to consume.
        var credit = automatic ? Math.Max(0, invoices - Math.Max(0, net)) : 0;
        var lines = new List<CustomerAgingLine>();
        decimal running = 0;
        // Rows open by 0.01 or less are skipped as residue; ascending due order lets credit clear
        // the earliest-due invoices first, with null due dates first.
        foreach (var row in rows.Where(r => r.Debit > 0 && r.OpenAmount > 0.01m).OrderBy(r => r.DueDate).ThenBy(r => r.Id))
        {
            var open = row.OpenAmount;
            var used = Math.Min(open, credit);
            open -= used;
            credit -= used;
            if (open <= 0) continue;

            running += open;
            var date = row.Date ?? today;
            var due = row.DueDate ?? date;
            // A rate of zero or less leaves the foreign open equal to the local open.
            var foreignOpen = row.ExchangeRate > 0 ? open / row.ExchangeRate : open;
            lines.Add(new CustomerAgingLine(row.Id, date, due, row.Number, row.Description, row.Type, row.Currency,
                row.Amount, open, row.ForeignAmount, foreignOpen, (due.Date - date.Date).Days, (due.Date - today).Days, running, row.TypeName));
        }
        return lines.ToArray();
    }
}
