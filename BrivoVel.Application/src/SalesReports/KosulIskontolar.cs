/*
 * Immutable positional record of six decimals, compared by value, not reference.
 */
namespace BrivoVel.Application.SalesReports;

public sealed record KosulIskontolar(decimal Isk1, decimal Isk2, decimal Isk3, decimal Isk4, decimal Isk5, decimal Isk6);
