
/*
 * Ties a module and source id to a document; the customer id defaults to null.
 */
namespace BrivoVel.Application;

public sealed record FlowPaymentSource(
    int Module,
    int SourceId,
    FlowDocument Document,
    int? CustomerId = null);
