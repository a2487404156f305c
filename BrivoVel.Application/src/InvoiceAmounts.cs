using System;

namespace BrivoVel.Application;

/// <summary>
/// Computed per-line amounts for an invoice, dispatch note or order line.
/// </summary>
public sealed record InvoiceLineAmounts(
    decimal Gross,
    decimal Discount,
    decimal GeneralDiscount,
    decimal Net,
    decimal Tax,
    decimal Total,
    decimal UnitPrice,
    decimal[] DiscountAmounts,
    decimal Withholding = 0m,
    decimal ExtraTax = 0m,
    decimal? MeasuredQuantity = null)
{
    /// <summary>
    /// Unit price formatted with the invariant culture.
    /// </summary>
    public string UnitPriceText => UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Foreign-currency unit price text, when the line is charged in a foreign currency.
    /// </summary>
    public string? ForeignUnitPriceText { get; init; }

    /// <summary>
    /// The measurements a line's quantity was calculated from, when it was.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?>? LineMeasurements { get; init; }
}

/// <summary>
/// VAT breakdown bucket: the accumulated base and tax for one VAT <see cref="Rate"/>.
/// </summary>
public sealed record InvoiceVatBreakdown(
    decimal Rate,
    decimal Base,
    decimal Tax);

/// <summary>
/// Document-level amounts together with the per-line results and the VAT groups.
/// </summary>
public sealed record InvoiceAmounts(
    InvoiceLineAmounts[] Lines,
    decimal Gross,
    decimal Discount,
    decimal GeneralDiscount,
    decimal Net,
    decimal Tax,
    decimal Total,
    InvoiceVatBreakdown[] VatGroups,
    decimal Withholding = 0m,
    decimal ExtraTax = 0m,
    decimal? Cost = null,
    decimal? Profit = null,
    decimal Stopaj = 0m,
    DateTime? AverageDueDate = null);
