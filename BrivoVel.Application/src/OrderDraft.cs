/*
 * Immutable order input: kind and line inputs, with a VAT-included flag and a currency rate that
 * defaults to 1.
 */
namespace BrivoVel.Application;

public sealed record OrderDraft(
    string Kind,
    OrderLineInput[] Lines,
    bool VatIncluded = false,
    decimal CurrencyRate = 1m,
    int OrderId = 0,
    InvoiceCurrency? Currency = null);
