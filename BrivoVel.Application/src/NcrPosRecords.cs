namespace BrivoVel.Application;

/// <summary>
/// One decoded import line.
/// </summary>
/// <param name="Code">The material code.</param>
/// <param name="Barcode">The second barcode column.</param>
/// <param name="Quantity">The quantity.</param>
/// <param name="Price">The unit price.</param>
/// <param name="Vat">The vat rate.</param>
/// <param name="Cancelled">Whether the line was removed.</param>
public sealed record NcrLine(
    string Code,
    string Barcode,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    bool Cancelled)
{
    /// <summary>
    /// Gets the line total, quantity times unit price.
    /// </summary>
    public decimal Total => Quantity * Price;
}

/// <summary>
/// One decoded collection note.
/// </summary>
/// <param name="Kind">The collection kind.</param>
/// <param name="Text">The primary text field.</param>
/// <param name="Amount">The collected amount.</param>
/// <param name="Rate">The rate where present.</param>
public sealed record NcrNote(
    string Kind,
    string Text,
    decimal Amount = 0,
    decimal Rate = 0);
