/*
 * Builds exchange-difference lines for accounts and values foreign cheques by rate change.
 * Calculate groups movements by account, then by currency and ledger. For each group it sums a
 * foreign and a local balance and revalues the foreign balance at the rate callback's rate. Each
 * non-zero difference becomes one line.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record FinanceStatusFilter(decimal Usd = 0, decimal Eur = 0, decimal Sar = 0, decimal Gbp = 0);
public sealed record FinanceExchangeMovement(int AccountId, int CurrencyId, decimal Debit, decimal Credit, decimal Foreign, decimal Rate, decimal Commission, int Type, decimal Total, bool Converted, bool? Hidden, int? MovementCurrencyId = null);

public static class FinanceExchangeDifferenceRules
{
    public static decimal CashTry(FinanceExchangeMovement m)
    {
        if (m.Type == 85 || m.Converted)
            return m.Total;
        // A rate of zero or below falls back to 1.
        decimal amount = m.Debit - m.Credit, rate = m.Rate > 0 ? m.Rate : 1;
        // Currency ids of 1 or less return the net amount unconverted; MovementCurrencyId
        // overrides the account currency when set.
        if ((m.MovementCurrencyId ?? m.CurrencyId) <= 1)
            return amount;
        if (m.Debit > 0 && m.Credit > 0)
            return amount * rate;
        if (m.Total == 0)
            return amount * rate;
        // Total gives the magnitude and the net amount gives the sign: Debit 0, Credit 100, Total
        // 3400 gives -3400.
        return (amount >= 0 ? 1 : -1) * Math.Abs(m.Total);
    }

    public static CustomerExchangeLine[] Calculate(bool cash, CustomerExchangeFilter filter, IEnumerable<FinanceExchangeMovement> movements, Func<int, decimal> rate, Func<int, string> code)
    {
        CustomerExchangeDifferenceRules.Validate(filter);
        var result = new List<CustomerExchangeLine>();
        foreach (var account in movements.GroupBy(m => m.AccountId))
            foreach (var ledger in account.SelectMany(m => CustomerExchangeDifferenceRules.Ledgers(m.Hidden, filter).Select(h => new { M = m, H = h })).GroupBy(x => new { x.M.CurrencyId, H = x.H }))
            {
                if (ledger.Key.CurrencyId <= 1)
                    continue;
                // Non-cash mode takes Foreign on whichever side holds an amount; for types 1 to 4
                // it also removes the commission divided by the movement rate.
                decimal foreign = ledger.Sum(x => cash ? x.M.Debit - x.M.Credit : (x.M.Debit > 0 ? x.M.Foreign : 0) - (x.M.Credit > 0 ? x.M.Foreign : 0) - (x.M.Type is >= 1 and <= 4 ? x.M.Commission / (x.M.Rate > 0 ? x.M.Rate : 1) : 0));
                decimal local = ledger.Sum(x => cash ? CashTry(x.M) : (x.M.Debit - x.M.Credit) - (x.M.Type is >= 1 and <= 4 ? x.M.Commission : 0));
                if (cash && filter.SkipZeroTry && Math.Abs(Round(local)) <= 1)
                    continue;
                decimal ratio = rate(ledger.Key.CurrencyId);
                if (ratio <= 0)
                    throw new ArgumentException(code(ledger.Key.CurrencyId) + " için geçerli kur bulunamadı.");
                // Cash mode rounds each side first: foreign 100, ratio 34.5, local 3400 gives 50.
                decimal difference = cash ? Round(Round(foreign * ratio) - Round(local)) : foreign * ratio - local;
                if (difference == 0)
                    continue;
                var culture = CultureInfo.GetCultureInfo("tr-TR");
                string notes = "Kur : " + ratio.ToString("N2", culture) + " Dövizli " + (foreign >= 0 ? "Borç" : "Alacak") + " Bakiyesi : " + Math.Abs(foreign).ToString("N2", culture) + " " + code(ledger.Key.CurrencyId) + " Kur Farkı " + (difference > 0 ? "Geliri " : "Gideri ") + Math.Abs(difference).ToString("N2", culture);
                // A positive difference fills the first amount and a negative one fills the second
                // as a positive value.
                result.Add(new CustomerExchangeLine(account.Key, ledger.Key.CurrencyId, ledger.Key.H, Math.Max(difference, 0), Math.Max(-difference, 0), notes));
            }
        return result.ToArray();
    }

    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static (decimal Borc, decimal Alacak) Cheque(decimal foreign, decimal acquisition, decimal collection)
    {
        if (foreign <= 0 || acquisition <= 0 || collection <= 0)
            throw new ArgumentException("Belgenin döviz tutarı ve kurları pozitif olmalıdır.");
        // For 100 units bought at 30 and collected at 32, value is 200 and the result is (0, 200).
        decimal value = foreign * (collection - acquisition);
        return (Math.Max(-value, 0), Math.Max(value, 0));
    }
}
