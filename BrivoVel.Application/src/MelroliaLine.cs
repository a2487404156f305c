/*
 * Immutable record carrying one item line's quantity, price, discount, VAT and totals.
 */
namespace BrivoVel.Application;

public sealed record MelroliaLine(string Code, string Name, string Unit, string Warehouse, decimal Quantity,
    decimal Price, decimal Vat, decimal Discount, decimal Net, decimal VatAmount, decimal Total,
    string Currency, string Position);
