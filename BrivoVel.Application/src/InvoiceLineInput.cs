namespace BrivoVel.Application;

/// <summary>
/// Одна строка накладной.
/// </summary>
public sealed record InvoiceLineInput(
    int Id,
    int MaterialId,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal[] Discounts,
    string Description = "",
    int UnitSequence = 0,
    decimal? UnitFactor = null,
    InvoiceLineExtra? Extra = null,
    InvoiceCurrency? Currency = null,
    InvoiceExtraTax? ExtraTax = null,
    int DispatchSourceId = 0,
    InvoiceLotInput? Lot = null,
    int[]? SerialIds = null,
    int? VariantId = null,
    string? VariantBarcode = null,
    int? PaymentId = null,
    ImportedManualAmounts? ImportedManual = null,
    MixedPackageLink? MixedPackage = null,
    InvoiceOrderSource? OrderSource = null,
    int RecordRef = 0);
