/*
 * Records for one page of customer rows, with paging counts and optional balance, debit and credit
 * totals per currency.
 */
namespace BrivoVel.Contracts;

// ---------------------------------------------------------------------------
// Cari kart listesi + toplamlar
// ---------------------------------------------------------------------------
public sealed record CustomerTotals(
    decimal Balance,
    decimal Debit,
    decimal Credit,
    IReadOnlyList<CurrencyTotal> Currencies);

/// <summary>
/// Totals and UnavailableFields default to null when omitted.
/// </summary>
public sealed record CustomerPage(
    IReadOnlyList<CustomerRow> Items,
    int Page,
    int PageSize,
    int Total,
    bool Demo,
    CustomerTotals? Totals = null,
    IReadOnlyList<string>? UnavailableFields = null);
