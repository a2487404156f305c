/*
 * Records pairing an invoice or order input with its source quote's id, version and line ids.
 */
namespace BrivoVel.Application;

public sealed record QuoteInvoiceReference(int Id, string Version, int[] LineIds);
public sealed record QuoteInvoiceConversionInput(InvoiceEditInput Document, QuoteInvoiceReference Source);
public sealed record QuoteOrderReference(int Id, string Version, int[] LineIds);
public sealed record QuoteOrderConversionInput(OrderSaveInput Document, QuoteOrderReference Source);
/// <summary>
/// Confirmed defaults to false when omitted.
/// </summary>
public sealed record QuoteRecordAction(string Version, bool Confirmed = false);
