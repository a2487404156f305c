/*
 * Immutable invoice line with quantity, unit, price, VAT, a discount array and manual amounts,
 * plus optional extra tax, detail and unit factor.
 */
namespace BrivoVel.Application;

public sealed record SimpleImportedInvoiceLine(
    decimal Quantity,
    string Unit,
    decimal Price,
    decimal Vat,
    decimal[] Discounts,
    decimal ManualNet,
    decimal ManualTax,
    decimal ManualTotal,
    string Description,
    decimal ExtraTaxRate = 0,
    string ExtraTaxCode = "",
    string? DetailDescription = null,
    int UnitSequence = 0,
    decimal? UnitFactor = null);
