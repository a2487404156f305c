/*
 * Immutable record of net, VAT, withholding and total amounts, compared by value.
 */
namespace BrivoVel.Application;

public sealed record LantekNewAmount(
    decimal Net,
    decimal Vat,
    decimal Withholding,
    decimal Total);
