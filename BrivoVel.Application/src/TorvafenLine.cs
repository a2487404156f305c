namespace BrivoVel.Application;

/// <summary>
/// Represents a line item within a Torvafen document.
/// </summary>
/// <param name="Code">The product/item code.</param>
/// <param name="Name">The product/item name or description.</param>
/// <param name="Unit">The unit of measurement.</param>
/// <param name="Quantity">The quantity of items.</param>
/// <param name="Price">The unit price.</param>
/// <param name="Vat">The VAT rate.</param>
/// <param name="Discount">The discount.</param>
/// <param name="Net">The net amount.</param>
/// <param name="VatAmount">The VAT amount.</param>
public sealed record TorvafenLine(
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal Discount,
    decimal Net,
    decimal VatAmount);
