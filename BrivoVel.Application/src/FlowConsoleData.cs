
namespace BrivoVel.Application;

/// <summary>
/// The transaction set a customer-detail pipeline run projects from: the document headers, their line families,
/// and the accounting beneath them.
/// </summary>
public sealed record FlowConsoleData(
    IReadOnlyList<FlowDocument> Documents,
    IReadOnlyList<FlowOrderLine> OrderLines,
    IReadOnlyList<FlowQuoteLine> QuoteLines,
    IReadOnlyList<FlowDocumentLine> Lines,
    IReadOnlyList<FlowMovement> Movements,
    IReadOnlyList<FlowClosing> Closings,
    IReadOnlyList<FlowPaymentSource> Sources);
