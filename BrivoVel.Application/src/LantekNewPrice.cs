/*
 * Immutable record of ten non-nullable decimals, equal whenever every field matches.
 */
namespace BrivoVel.Application;

public sealed record LantekNewPrice(
    decimal Quantity,
    decimal Net,
    decimal Minutes,
    decimal Material,
    decimal Bending,
    decimal Cutting,
    decimal Plasma,
    decimal Scrap,
    decimal Vat,
    decimal Withholding);
