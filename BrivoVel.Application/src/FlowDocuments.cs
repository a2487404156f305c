/*
 * Immutable records that carry flow document data and line references; they hold values only and
 * compare by value, as records do.
 */
namespace BrivoVel.Application;

/// <summary>
/// Trailing parameters default to zero, false or null, so callers must supply only the ten leading
/// values.
/// </summary>
public sealed record FlowDocument(
    string Key,
    string Stage,
    int Id,
    int Type,
    string Number,
    DateTime? Date,
    int CustomerId,
    string Customer,
    string CustomerCode,
    decimal Amount,
    bool Cancelled = false,
    bool Return = false,
    int QuoteId = 0,
    int InvoiceId = 0,
    int CashId = 0,
    int BankId = 0,
    bool Cash = false,
    bool Bank = false,
    int AccountId = 0,
    string SourceKind = null,
    bool Legacy = false
);

public sealed record FlowOrderLine(int Id, int OrderId, int QuoteLineId);
public sealed record FlowQuoteLine(int Id, int QuoteId);
public sealed record FlowDocumentLine(string Owner, int OrderReference, int QuoteReference, int DispatchId);
