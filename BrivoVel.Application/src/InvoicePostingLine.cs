/*
 * Carries a posting line's project id, currency, total and foreign total.
 */
namespace BrivoVel.Application;

public sealed record InvoicePostingLine(
    int ProjectId,
    InvoiceCurrency Currency,
    decimal Total,
    decimal ForeignTotal);
