
/*
 * Holds one closing that pairs a debit id with a credit id for an amount.
 */
namespace BrivoVel.Application;

public sealed record FlowClosing(
    int Id,
    int DebitId,
    int CreditId,
    decimal Amount);
