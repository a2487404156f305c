/*
 * Defines the shapes of the three kinds of incoming slips (orders with their lines,
 * current-account slips, cash slips) and wraps one of them in a DalberaDocument chosen by Mode.
 * The document's properties merge fields across the slips in a fixed order: Order first, then the
 * first credit item or the credit slip, then the cash slip. DalberaRules validates a document,
 * picks amounts and discount percentages, and maps an order line onto a material's unit table
 * through InvoiceUnits. Call Validate before reading the document's properties, because those
 * properties do not check Mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Each of Dis1–Dis5 is a per-line percentage, while Dis6Amount–Dis10Amount are folded into a
/// single extra percentage by DalberaRules.ExtraDiscount.
/// </summary>
public class DalbeRaOrderItem
{
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string ProductERPCode { get; set; }
    public string ProductCustomCode2 { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Used by DalberaRules.Unit as the fallback quantity when the line's unit name matches no unit
    /// of the material, or when Quantity is not positive.
    /// </summary>
    public decimal BaseQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// When true and VAT is positive, Unit divides the price by 1 + VAT/100, so 118 at 18 becomes
    /// 100.
    /// </summary>
    public bool VATInc { get; set; }
    public bool IsFree { get; set; }
    public decimal VAT { get; set; }
    public decimal Dis1 { get; set; }
    public decimal Dis2 { get; set; }
    public decimal Dis3 { get; set; }
    public decimal Dis4 { get; set; }
    public decimal Dis5 { get; set; }
    public decimal Dis6 { get; set; }
    public decimal Dis7 { get; set; }
    public decimal Dis8 { get; set; }
    public decimal Dis9 { get; set; }
    public decimal Dis10 { get; set; }
    public decimal Dis1Amount { get; set; }
    public decimal Dis2Amount { get; set; }
    public decimal Dis3Amount { get; set; }
    public decimal Dis4Amount { get; set; }
    public decimal Dis5Amount { get; set; }
    public decimal Dis6Amount { get; set; }
    public decimal Dis7Amount { get; set; }
    public decimal Dis8Amount { get; set; }
    public decimal Dis9Amount { get; set; }
    public decimal Dis10Amount { get; set; }
    public string WarehouseCode { get; set; }
    public string WarehouseERPCode { get; set; }
    /// <summary>
    /// Compared with the material's Brm1–Brm4 names, trimmed and case-insensitive, with KOL and KL
    /// treated as the same unit.
    /// </summary>
    public string ProductUnitName { get; set; }
    public string RowDescription { get; set; }
}

public class DalbeRaConversionDetail
{
    public int Type { get; set; }
    public string SourceSlipOid { get; set; }
    public string SourceSlipSlipNo { get; set; }
    public string TargetSlipDocumentNo { get; set; }
}

public class DalbeRaCurrAccSlip
{
    /// <summary>
    /// Mode 2 requires at least one item, and null entries are allowed because First skips them.
    /// </summary>
    public List<DalbeRaCurrAccItem> Items { get; set; }
    public string Oid { get; set; }
    public int Type { get; set; }
    public DateTime ActualDate { get; set; }
    public DateTime CreatedOn { get; set; }
    public string SlipNo { get; set; }
    public string Description { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string StaffOid { get; set; }
    public string StaffUserName { get; set; }
    public string StaffName { get; set; }
    public string StaffERPCode { get; set; }
    public string StaffShortCustomCode1 { get; set; }
    public int TransferStatus { get; set; }
}

public class DalbeRaCurrAccItem
{
    public int CurrentAccountOid { get; set; }
    public string CurrentAccountCode { get; set; }
    public string CurrentAccountName { get; set; }
    public string CurrentAccountERPCode { get; set; }
    public string CurrentAccountCustomCode4 { get; set; }
    public int? PaymentPlanOid { get; set; }
    public string PaymentPlanCode { get; set; }
    public string PaymentPlanName { get; set; }
    public string ReceiptNumber { get; set; }
    public DateTime ActualDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string CurrencyCode { get; set; }
    public decimal ExchangeRate { get; set; }
    public string Description { get; set; }
}

public class DalbeRaSafeDepositSlip
{
    public string Oid { get; set; }
    /// <summary>
    /// Validate accepts only IO == 1 for mode 3 documents.
    /// </summary>
    public int IO { get; set; }
    public int Type { get; set; }
    public string SafeDepositCode { get; set; }
    public string SafeDepositName { get; set; }
    public string SafeDepositERPCode { get; set; }
    public string CurrentAccountCode { get; set; }
    public string CurrentAccountName { get; set; }
    public string CurrentAccountERPCode { get; set; }
    public string CurrentAccountCustomCode4 { get; set; }
    public DateTime ActualDate { get; set; }
    public string SlipNo { get; set; }
    public string ReceiptNumber { get; set; }
    public string Description { get; set; }
    public decimal Amount { get; set; }
    public decimal IOAmount { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal LocalAmount { get; set; }
    public string StaffUserName { get; set; }
    public string StaffName { get; set; }
    public string StaffERPCode { get; set; }
    public string StaffShortCustomCode1 { get; set; }
    public string RowDescription { get; set; }
}

/// <summary>
/// Modes 0 and 1 read Order, mode 2 reads Credit, and mode 3 reads Cash, but the computed
/// properties still fall through every slip that is set.
/// </summary>
public sealed record DalberaDocument(int Mode, DalbeRaOrderSlip Order = null,
    DalbeRaCurrAccSlip Credit = null, DalbeRaSafeDepositSlip Cash = null)
{
    public string Number => Order?.SlipNo ?? Credit?.SlipNo ?? Cash?.SlipNo ?? "";
    /// <summary>
    /// Mode 3 gets its own prefix, so cash slips and other slips with the same number yield
    /// different references.
    /// </summary>
    public string Reference => (Mode == 3 ? "DalbeRaNakit" : "DalbeRa") + Number;
    public DateTime Date => Order?.ActualDate ?? Credit?.ActualDate ?? Cash?.ActualDate ?? default;
    public DalbeRaCurrAccItem First => (Credit?.Items ?? null)?.FirstOrDefault(i => i != null);
    /// <summary>
    /// The ?? chain selects a source slip for each field kind, and First then returns the first
    /// non-blank value across ERP code, custom code 4 and account code.
    /// </summary>
    public string Customer => DalberaRules.First(
        Order?.CurrentAccountERPCode ?? First?.CurrentAccountERPCode ?? Cash?.CurrentAccountERPCode,
        Order?.CurrentAccountCustomCode4 ?? First?.CurrentAccountCustomCode4 ?? Cash?.CurrentAccountCustomCode4,
        Order?.CurrentAccountCode ?? First?.CurrentAccountCode ?? Cash?.CurrentAccountCode);
    public string CustomerName => Order?.CurrentAccountName ?? First?.CurrentAccountName ??
        Cash?.CurrentAccountName ?? "";
    public string StaffCustom => Order?.StaffShortCustomCode1 ??
        Credit?.StaffShortCustomCode1 ?? Cash?.StaffShortCustomCode1 ?? "";
    public string StaffErp => Order?.StaffERPCode ?? Credit?.StaffERPCode ??
        Cash?.StaffERPCode ?? "";
    public string StaffUser => Credit?.StaffUserName ?? Cash?.StaffUserName ?? "";
    /// <summary>
    /// Without an order, a non-null credit description wins outright, even an empty one. Otherwise
    /// the cash description and row description are joined.
    /// </summary>
    public string Description => Order is null
        ? Credit?.Description ?? DalberaRules.Join(Cash?.Description, Cash?.RowDescription)
        : DalberaRules.Join(Order.Description, Order.AddDescription1);
    /// <summary>
    /// A mode 3 document with no cash slip yields 0 through CashAmount.
    /// </summary>
    public decimal ListedTotal => Order is not null ? Order.GrandTotal
        : Credit is not null ? DalberaRules.CreditAmount(Credit, First)
        : DalberaRules.CashAmount(Cash);
}

public sealed record DalberaUnit(string Name, int Sequence, decimal Factor,
    decimal Quantity, decimal Price);

public static class DalberaRules
{
    /// <summary>
    /// Returns a copy in which Brm2–Brm4 Carpan are divided by their Bolen. For example, Bolen 12
    /// and Carpan 1 give 0.0833…. A missing or non-positive Bolen leaves Carpan as it is,
    /// defaulting to 1.
    /// </summary>
    public static Dictionary<string, object> MaterialUnits(
        IReadOnlyDictionary<string, object> material)
    {
        var resolved = material.ToDictionary(p => p.Key, p => p.Value);
        // Reads from the original dictionary, so the rewritten factors are never fed back in. Null
        // and DBNull fall back to the default.
        decimal Value(string key, decimal fallback) => material.GetValueOrDefault(key) is null or DBNull
            ? fallback : Convert.ToDecimal(material[key]);
        for (var n = 2; n <= 4; n++)
        {
            var numerator = Value($"Brm{n}Bolen", 0m);
            var denominator = Value($"Brm{n}Carpan", 1m);
            resolved[$"Brm{n}Carpan"] = numerator > 0 ? denominator / numerator : denominator;
        }
        return resolved;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "" when every value is blank.
    /// </summary>
    public static string First(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    public static string Join(params string[] values) =>
        string.Join(" ", values.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// A null value is treated as "". A negative length makes Substring throw.
    /// </summary>
    public static string Left(string value, int length) =>
        (value ?? "").Substring(0, Math.Min((value ?? "").Length, length));

    /// <summary>
    /// Takes the item's Credit, else its Debit. If that is not positive, it takes the slip's
    /// Credit, else the slip's Debit, so an item with 0/0 on a slip with Credit 250 gives 250. The
    /// slip must not be null.
    /// </summary>
    public static decimal CreditAmount(DalbeRaCurrAccSlip slip, DalbeRaCurrAccItem item)
    {
        var amount = item is null ? 0 : item.Credit > 0 ? item.Credit : item.Debit;
        return amount > 0 ? amount : slip.Credit > 0 ? slip.Credit : slip.Debit;
    }

    /// <summary>
    /// The first positive of Amount, IOAmount and Debit wins. Otherwise LocalAmount is returned
    /// unchecked.
    /// </summary>
    public static decimal CashAmount(DalbeRaSafeDepositSlip slip) => slip switch
    {
        null => 0,
        { Amount: > 0 } => slip.Amount,
        { IOAmount: > 0 } => slip.IOAmount,
        { Debit: > 0 } => slip.Debit,
        _ => slip.LocalAmount
    };

    /// <summary>
    /// Expresses amounts 6–10 as a percentage of what remains after amounts 1–5. With 10 × 20 = 200
    /// and Dis1Amount 20, the pool is 180, and extra amounts of 18 give 10. The result is clamped
    /// to 0–100 and rounded to 6 places, and a non-positive pool gives 0.
    /// </summary>
    public static decimal ExtraDiscount(DalbeRaOrderItem line)
    {
        var pool = line.Quantity * line.UnitPrice - line.Dis1Amount - line.Dis2Amount -
            line.Dis3Amount - line.Dis4Amount - line.Dis5Amount;
        return pool <= 0 ? 0m : Math.Round(Math.Clamp((line.Dis6Amount + line.Dis7Amount +
            line.Dis8Amount + line.Dis9Amount + line.Dis10Amount) / pool * 100, 0m, 100m), 6);
    }

    /// <summary>
    /// Always six entries: the first five percentages, then the combined extra.
    /// </summary>
    public static decimal[] Discounts(DalbeRaOrderItem l) =>
        [l.Dis1, l.Dis2, l.Dis3, l.Dis4, l.Dis5, ExtraDiscount(l)];

    public static DalberaUnit Unit(IReadOnlyDictionary<string, object> material,
        DalbeRaOrderItem line, bool invoice)
    {
        // Single throws unless exactly one unit has sequence 1.
        var baseUnit = InvoiceUnits.Read(material).Single(u => u.Sequence == 1);
        // Non-invoice lines keep the raw quantity and price, with no free-line or VAT adjustment.
        if (!invoice)
            return new DalberaUnit(baseUnit.Name, 1, 1m, line.Quantity, line.UnitPrice);
        var target = (line.ProductUnitName ?? "").Trim().ToUpperInvariant();
        for (var n = 1; n <= 4; n++)
        {
            // Stops at the first Brm slot whose name matches. Only an alternative slot, n > 1, has
            // its Carpan checked, and a non-positive Carpan throws.
            if (!Same((Convert.ToString(material.GetValueOrDefault($"Brm{n}")) ?? "")))
                continue;
            if (n > 1 && material.GetValueOrDefault($"Brm{n}Carpan") is { } factor &&
                Convert.ToDecimal(factor) <= 0)
                throw new ArgumentException("Alternatif birimin gerçek çarpanı pozitif olmalıdır.");
            break;
        }
        // No match falls back to the base unit. BaseQuantity then replaces Quantity and the price
        // is spread to keep the line total, so 2 at 60 with BaseQuantity 24 becomes 24 at 5.
        var unit = InvoiceUnits.Read(material).FirstOrDefault(u => Same(u.Name));
        var qty = line.Quantity;
        var price = line.IsFree ? 0m : line.UnitPrice;
        if (unit is null)
        {
            unit = baseUnit;
            if (line.BaseQuantity > 0)
            {
                qty = line.BaseQuantity;
                if (!line.IsFree && line.Quantity > 0) price = line.UnitPrice * line.Quantity / line.BaseQuantity;
            }
        }
        // Also covers matched units whose Quantity is zero or negative.
        if (qty <= 0 && line.BaseQuantity > 0) qty = line.BaseQuantity;
        if (!line.IsFree && line.VATInc && line.VAT > 0) price /= 1m + line.VAT / 100m;
        // Only the name, sequence and factor come back from Resolve. The quantity and price
        // returned are the ones computed here.
        var resolved = InvoiceUnits.Resolve(material, new InvoiceLineInput(0, 1, unit.Name, qty, price,
            line.VAT, Discounts(line), "", unit.Sequence, unit.Factor));
        return new DalberaUnit(resolved.Name, resolved.Sequence, resolved.Factor, qty, price);

        // An empty target never matches, so lines without a unit name always take the base-unit
        // path.
        bool Same(string name)
        {
            var a = name.Trim().ToUpperInvariant();
            return target != "" && (target == a || target == "KOL" && a == "KL" ||
                target == "KL" && a == "KOL");
        }
    }

    public static void Validate(DalberaDocument d)
    {
        // Mode must be 0–3 and must have its own slip set. Extra slips on the document are not
        // rejected.
        if (d.Mode is < 0 or > 3 || d.Mode < 2 && d.Order is null ||
            d.Mode == 2 && d.Credit is null || d.Mode == 3 && d.Cash is null)
            throw new ArgumentException("Dalbera belge türü veya numarası geçersiz.");
        if (d.Mode == 1 && d.Order!.CanceledDate.HasValue)
            throw new ArgumentException("İptal edilmiş fatura aktarılmaz.");
        if (d.Mode == 3 && d.Cash!.IO != 1)
            throw new ArgumentException("Nakit tahsilat değil (IO<>1), aktarılmaz.");
        // Order lines must be non-empty and contain no nulls. Credit items only need to be
        // non-empty.
        if (d.Mode < 2 && (d.Order!.Items is not { Count: > 0 } || d.Order.Items.Any(l => l is null)) ||
            d.Mode == 2 && (d.Credit!.Items is not { Count: > 0 }))
            throw new ArgumentException("Dalbera belge kalemleri boş.");
    }
}
