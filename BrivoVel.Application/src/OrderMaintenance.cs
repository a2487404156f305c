/*
 * Holds pure rules for order maintenance. They widen a date range to cover whole days, split a
 * delivered total into base and quantity through a conversion factor, and derive a line-based
 * order status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public sealed record OrderMaintenanceInput(
    DateTime From,
    DateTime To,
    string? Version = null,
    bool Confirmed = false);

public sealed record OrderMaintenanceLine(
    int Id,
    decimal Ordered,
    decimal OldBase,
    decimal OldQuantity,
    decimal Base,
    decimal Quantity);

public static class OrderMaintenanceRules
{
    public static (DateTime From, DateTime To) Range(OrderMaintenanceInput input)
    {
        if (input.From.Year < 1753 || input.To.Year >= 9999 || input.From.Date > input.To.Date)
            throw new ArgumentException("Geçerli başlangıç ve bitiş tarihi seçin.");
        var from = input.From.Date;
        // The end is moved to the last second of its day, so any time on the To date becomes
        // 23:59:59 of that date.
        return (from, input.To.Date.AddDays(1).AddSeconds(-1));
    }

    public static (decimal Base, decimal Quantity) Delivered(decimal total, decimal? factor)
    {
        total = Math.Max(0, total);
        // A negative total is clamped to 0, and a null or zero factor counts as 1. For example,
        // total 12 with factor 4 gives (12, 3).
        return (total, total / (factor is null or 0 ? 1 : factor.Value));
    }

    public static int? Status(int? documentStatus, int? oldStatus, IReadOnlyList<OrderMaintenanceLine> lines)
    {
        if (documentStatus >= 3) return oldStatus;
        // A document status of 3 or more keeps the old status. Otherwise, no lines gives 0, all
        // lines fully delivered give 1, and some delivery gives 2.
        return lines.Count == 0
            ? 0
            : lines.All(l => l.Base >= l.Ordered)
                ? 1
                : lines.Any(l => l.Base > 0) ? 2 : 0;
    }
}
