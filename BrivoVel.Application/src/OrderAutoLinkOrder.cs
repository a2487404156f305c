/*
 * Pairs open order lines with unlinked document lines. Validate checks a date range. Match assigns
 * each eligible document to at most one order line, taking the oldest orders first, and returns
 * the pairs without changing its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record OrderAutoLinkOrder(
    int Id,
    int OrderId,
    int MaterialId,
    int CustomerId,
    string Warehouse,
    DateTime Date,
    decimal Quantity,
    decimal Realized,
    decimal Factor);

public sealed record OrderAutoLinkDocument(
    int Id,
    int MaterialId,
    int CustomerId,
    string Warehouse,
    DateTime Date,
    decimal Quantity,
    int? LinkedLine);

public sealed record OrderAutoLinkMatch(
    int OrderLineId,
    int OrderId,
    int DocumentLineId,
    decimal BaseQuantity,
    decimal Quantity);

public static class OrderAutoLinkRules
{
    public static void Validate(OrderAutoLinkInput input)
    {
        // Rejects ranges that fall outside the years 1753 to 9998 or that have From after To; a
        // range whose two ends are equal passes.
        if (input.From.Year < 1753
            || input.To.Year >= 9999
            || input.From > input.To)
            throw new ArgumentException("Geçerli bir sipariş tarih aralığı seçin.");
    }

    public static OrderAutoLinkMatch[] Match(
        IEnumerable<OrderAutoLinkOrder> orders,
        IEnumerable<OrderAutoLinkDocument> documents)
    {
        // Only documents with no link (null or 0) and a positive quantity can be matched. They are
        // tried in ascending Id order.
        var targets = documents
            .Where(d => d.LinkedLine is null or 0 && d.Quantity > 0)
            .OrderBy(d => d.Id)
            .ToArray();
        var used = new HashSet<int>();
        var matches = new List<OrderAutoLinkMatch>();
        // Earlier dates claim documents first; OrderId and then Id break ties, so the result does
        // not depend on input order.
        var sorted = orders
            .OrderBy(o => o.Date)
            .ThenBy(o => o.OrderId)
            .ThenBy(o => o.Id);

        foreach (var order in sorted)
        {
            // Throwing here discards any matches already built.
            if (order.Factor <= 0)
                throw new ArgumentException("Sipariş birim çarpanı pozitif olmalıdır.");
            var remaining = order.Quantity - order.Realized;
            foreach (var document in targets)
            {
                if (remaining <= 0) break;
                // A document is never split. With 6 remaining and documents of 5, 3 and 1 in Id
                // order, 5 is taken (leaving 1), 3 is skipped and 1 is taken. The warehouse
                // comparison is case-sensitive.
                if (used.Contains(document.Id)
                    || document.MaterialId != order.MaterialId
                    || document.CustomerId != order.CustomerId
                    || document.Warehouse != order.Warehouse
                    || document.Date < order.Date
                    || document.Quantity > remaining)
                    continue;
                // BaseQuantity keeps the document amount, and Quantity divides it by the factor;
                // for example, 12 / 12 = 1.
                matches.Add(new(
                    order.Id,
                    order.OrderId,
                    document.Id,
                    document.Quantity,
                    document.Quantity / order.Factor));
                remaining -= document.Quantity;
                // Marking the Id stops any later order from claiming the same document.
                used.Add(document.Id);
            }
        }
        return matches.ToArray();
    }
}
