/*
 * Checks the date range and status filters for a per-currency customer totals report, then turns
 * raw currency buckets into one amounts row per bucket. Buckets with a local-currency id are
 * summed into a single combined TRY figure for their row. Each row's balance is split by sign into
 * a debit-balance or credit-balance column. Zero amounts are reported as null.
 */
namespace BrivoVel.Application;

public sealed record CustomerCurrencyAmounts(
  int CurrencyId,
  string Code,
  decimal? ForeignDebit,
  decimal? ForeignCredit,
  decimal? ForeignDebitBalance,
  decimal? ForeignCreditBalance,
  decimal? Debit,
  decimal? Credit,
  decimal? DebitBalance,
  decimal? CreditBalance,
  decimal Rate,
  decimal CurrentTry
);

public static class CustomerCurrencyTotalsRules
{
  /// <summary>
  /// Both dates must be whole days with no time part. From's year must be at least 1753 and To's
  /// year below 9999, and From may equal To but not come after it.
  /// </summary>
  public static void Validate(CustomerCurrencyTotalsFilter f)
  {
    if (f.From != f.From.Date || f.To != f.To.Date || f.From.Year < 1753 || f.To.Year >= 9999 || f.From > f.To)
    {
      throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
    }

    // Status and Hidden are matched exactly against fixed lowercase words, so any other spelling
    // or case is rejected.
    if (f.Status is not ("all" or "active" or "inactive") || f.Hidden is not ("all" or "normal" or "hidden"))
    {
      throw new ArgumentException("Geçersiz cari veya belge durumu.");
    }
  }

  public static CustomerCurrencyAmounts[] Build(
    IReadOnlyList<CustomerCurrencyBucket> buckets,
    IReadOnlyList<CustomerCurrencyDefinition> currencies,
    bool hideTry)
  {
    return buckets
      .Where(b => b.CurrencyId.HasValue)
      .OrderBy(b => b.CurrencyId)
      .Select(b =>
      {
        var currency = currencies.FirstOrDefault(c => c.Id == b.CurrencyId);
        // A currency id missing from the definitions, or one of 1 or less, is treated as the local
        // TRY line with rate 1.
        var tryLine = currency is null || currency.Id <= 1;
        // Every bucket with a null id or an id below 2 is summed here, not just b, so the TRY line
        // holds the whole local total.
        var tryDebit = tryLine ? buckets.Where(x => x.CurrencyId is null or < 2).Sum(x => x.Debit) : b.Debit;
        var tryCredit = tryLine ? buckets.Where(x => x.CurrencyId is null or < 2).Sum(x => x.Credit) : b.Credit;
        var tryBalance = tryLine ? buckets.Where(x => x.CurrencyId is null or < 2).Sum(x => x.Balance) : b.Balance;
        var foreignDebit = tryLine ? tryDebit : b.ForeignDebit;
        var foreignCredit = tryLine ? tryCredit : b.ForeignCredit;
        var foreignBalance = tryLine ? tryBalance : b.ForeignBalance;
        var rate = tryLine ? 1m : currency!.Rate;
        var id = tryLine ? 1 : currency!.Id;
        var code = tryLine ? "TRY" : currency!.Code;
        return new CustomerCurrencyAmounts(
          id, code,
          tryLine && hideTry ? null : foreignDebit,
          tryLine && hideTry ? null : foreignCredit,
          tryLine && hideTry ? null : Math.Max(foreignBalance, 0),
          tryLine && hideTry ? null : Math.Max(-foreignBalance, 0),
          Number(tryDebit),
          Number(tryCredit),
          Number(Math.Max(tryBalance, 0)),
          Number(Math.Max(-tryBalance, 0)),
          rate,
          foreignBalance * rate);
      })
      .ToArray();
  }

  internal static decimal? Number(decimal value)
  {
    return value == 0 ? null : value;
  }
}
