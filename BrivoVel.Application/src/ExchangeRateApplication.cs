/*
 * Records one date's exchange-rate edits, each row's four rates held as strings.
 */
namespace BrivoVel.Application;

public sealed record ExchangeRateChange(int Id, int CurrencyId, string Buying, string Selling, string CashBuying, string CashSelling);
public sealed record ExchangeRateSave(DateTime Date, string Version, ExchangeRateChange[] Rows);
