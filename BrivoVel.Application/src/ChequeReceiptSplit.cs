/*
 * Immutable record pairing a customer and project with a foreign amount.
 */
namespace BrivoVel.Application;

public sealed record ChequeReceiptSplit(
    int CustomerId,
    int ProjectId,
    decimal ForeignAmount
);
