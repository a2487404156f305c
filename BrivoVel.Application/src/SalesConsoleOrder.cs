/*
 * Immutable order record; CalculatedPending may be omitted and then defaults to null.
 */
namespace BrivoVel.Application;

public sealed record SalesConsoleOrder
(
    decimal Net,
    decimal? Quantity,
    decimal? Fulfilled,
    int? HeaderSalesperson,
    string? Category,
    string? HeaderRegion,
    decimal? CalculatedPending = null
);
