/*
 * Describes one received invoice line: quantity, price, VAT, amounts, discounts and optional
 * codes, withholding and extra tax.
 */
namespace BrivoVel.Application;

/// <summary>
/// Record equality compares the Discounts array by reference, not by its contents.
/// </summary>
public sealed record IncomingInvoiceLine(
    string Id,
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal Net,
    decimal Tax,
    decimal[] Discounts,
    string Description,
    string ExemptionCode = "",
    string WithholdingCode = "",
    decimal WithholdingRate = 0,
    decimal WithholdingTax = 0,
    string Barcode = "",
    string BuyerCode = "",
    InvoiceExtraTax ExtraTax = null);
