/*
 * Carries the chosen order sources for one invoice, customer and type.
 */
namespace BrivoVel.Application;

public sealed record InvoiceOrderSelection(
    int Type,
    int CustomerId,
    int InvoiceId,
    InvoiceOrderSource[] Sources);
