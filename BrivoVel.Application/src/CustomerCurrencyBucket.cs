/*
 * Per-currency debit, credit and balance, in both local and foreign amounts; CurrencyId is
 * nullable.
 */
namespace BrivoVel.Application;

public sealed record CustomerCurrencyBucket(
    int? CurrencyId, decimal Debit, decimal Credit, decimal Balance,
    decimal ForeignDebit, decimal ForeignCredit, decimal ForeignBalance);
