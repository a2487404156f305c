/*
 * Immutable record holding five decimal amounts of one imported line or order.
 */
namespace BrivoVel.Application;

public sealed record ImportAmounts(
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Total);
