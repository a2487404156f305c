/*
 * Pairs a row id with a decimal quantity; MaterialCountMobileBatch holds an array of these.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountMobileQuantity(
    int RowId,
    decimal Quantity);
