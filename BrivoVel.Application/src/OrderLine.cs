/*
 * Immutable records carrying money amounts for single order lines and for a whole order, which
 * embeds its line amounts.
 */
namespace BrivoVel.Application;

/// <summary>
/// Currency and limit fields default to zero and MeasuredQuantity to null, so callers may omit
/// them.
/// </summary>
public sealed record OrderLineAmounts(
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Withholding,
    decimal Total,
    decimal UnitPrice,
    decimal CurrencyPrice = 0m,
    decimal CurrencyTotal = 0m,
    decimal? MeasuredQuantity = null,
    decimal LineLimitValue = 0m,
    decimal RemainingLimitValue = 0m);

/// <summary>
/// Order totals are stored beside the line array rather than computed from it.
/// </summary>
public sealed record OrderAmounts(
    OrderLineAmounts[] Lines,
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Withholding,
    decimal Total,
    decimal CurrencyTotal);
