/*
 * Price rules for purchase adjustments: unit invoice price, reference price selection, positive
 * price difference, VAT grouping, and spreading an amount over lines in proportion to their net.
 * Zero quantities and invalid modes or rates throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PurchaseAllocationLine(int Id, decimal Net, decimal BaseQuantity);
public sealed record PurchaseAllocationShare(int Id, decimal Amount, decimal UnitAmount);

public static class PurchaseAdjustmentRules
{
    /// <summary>
    /// Divides via double, so the result has double precision; for example, 100 / 8 gives 12.5.
    /// </summary>
    public static decimal InvoicePrice(decimal net, decimal quantity)
        => quantity == 0 ? throw new ArgumentException("Ana birim miktarı sıfır olan satırda fiyat farkı hesaplanamaz.") : (decimal)((double)net / (double)quantity);

    public static decimal Reference(int mode, decimal invoicePrice, decimal linkedOrder, decimal lastOrder, decimal definedPrice, decimal lastPurchase, bool hasLinkedOrder = false)
    {
        if (mode is < 0 or > 3) throw new ArgumentException("Fiyat hesaplama türü geçersiz.");
        // The linked order price is used when flagged or non-zero; otherwise the last order price
        // is used.
        var order = hasLinkedOrder || linkedOrder != 0M ? linkedOrder : lastOrder;
        var value = mode switch { 0 or 2 => First(order, definedPrice), 1 => First(definedPrice, lastPurchase, lastOrder), _ => First(definedPrice, lastPurchase, order) };
        // Modes 2 and 3 fall back to the invoice price when every candidate is zero, which makes
        // Difference return 0.
        return value == 0M && mode >= 2 ? invoicePrice : value;
    }

    public static decimal Difference(decimal net, decimal quantity, decimal reference)
    {
        if (quantity == 0) throw new ArgumentException("Ana birim miktarı sıfır olan satırda fiyat farkı hesaplanamaz.");
        var unit = InvoicePrice(net, quantity) - reference;
        // Only increases above 0.001 per unit count. For example, net 100, quantity 8 and
        // reference 12 give 0.5 × 8 = 4.
        return unit <= .001M ? 0M : unit * (decimal)(double)quantity;
    }

    /// <summary>
    /// Rates 8 and 10 share group 8, and rates 18 and 20 share group 18.
    /// </summary>
    public static int Bucket(decimal vat)
        => vat == 0M ? 0 : vat == 1M ? 1 : vat == 8M || vat == 10M ? 8 : vat == 18M || vat == 20M ? 18 : throw new ArgumentException("Fiyat farkı için ERP KDV grubu tanımlı değil: " + vat);

    public static PurchaseAllocationShare[] Allocate(decimal amount, IReadOnlyList<PurchaseAllocationLine> lines)
    {
        if (lines.Count == 0) throw new ArgumentException("Yansıtılacak malzeme satırı seçin.");
        if (lines.Select(l => l.Id).Distinct().Count() != lines.Count) throw new ArgumentException("Aynı malzeme satırı birden fazla seçilemez.");
        var total = lines.Sum(l => l.Net);
        if (total == 0M) throw new ArgumentException("Seçili satırların net toplamı sıfır; dağıtım hesaplanamaz.");
        if (lines.Any(l => l.BaseQuantity == 0M)) throw new ArgumentException("Ana birim miktarı sıfır olan satıra yansıtma yapılamaz.");
        // For example, an amount of 30 over nets 100 and 200 gives shares of 10 and 20, each then
        // divided by its base quantity.
        return lines.Select(l => { var share = amount / total * l.Net; return new PurchaseAllocationShare(l.Id, share, share / l.BaseQuantity); }).ToArray();
    }

    public static decimal SourceAmount(decimal entered, decimal? remaining, decimal total)
        => entered != 0M ? entered : remaining is null or 0M ? total : remaining.Value;

    public static decimal PurchasePrice(decimal net, decimal quantity, decimal allocationPerUnit, bool income, bool excludeVat, decimal purchaseVat)
    {
        if (quantity == 0M) throw new ArgumentException("Ana birim miktarı sıfır; alış fiyatı hesaplanamaz.");
        // Income subtracts the per-unit allocation and an expense adds it. For example, net 240,
        // quantity 2, allocation 10 and VAT 20 with excludeVat give (120 + 10) ÷ 1.2 ≈ 108.33.
        var price = net / quantity + (income ? -allocationPerUnit : allocationPerUnit);
        if (!income && excludeVat) { if (purchaseVat == -100M) throw new ArgumentException("Alış KDV oranı geçersiz."); price /= 1 + purchaseVat / 100; }
        return price;
    }
    /// <summary>
    /// Returns the first non-zero value, or 0 when all are zero.
    /// </summary>
    internal static decimal First(params decimal[] values) => values.FirstOrDefault(x => x != 0M);
}
