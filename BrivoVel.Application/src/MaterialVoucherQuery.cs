/*
 * Declares immutable records for voucher calculations: a voucher type's mode and direction, a
 * line's amount inputs, its computed amounts, and its weight inputs. Defaults are a currency price
 * of 0, a local price basis, and an exchange rate of 1.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record MaterialVoucherMode(int Type, string Title, int Direction, bool Transfer = false);

public sealed record MaterialVoucherLineAmount(
    decimal Quantity,
    decimal UnitFactor,
    decimal UnitPrice,
    decimal ExchangeRate,
    decimal CurrencyPrice = 0m,
    bool FromCurrency = false);

public sealed record MaterialVoucherAmount(
    decimal BaseQuantity,
    decimal UnitPrice,
    decimal Gross,
    decimal CurrencyPrice,
    decimal CurrencyTotal,
    decimal ExchangeRate = 1m);

public sealed record MaterialVoucherWeight(
    decimal Quantity,
    decimal UnitFactor,
    decimal GrossWeight,
    decimal NetWeight,
    decimal Volume);
