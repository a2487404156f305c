/*
 * Turns bank account movements up to a date into balance-report rows. Total folds one account's
 * movements into totals, and DatedRow combines those totals with the rate from Rate into a keyed
 * row. IsZero lets callers drop rows whose balances round to zero.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application
{
public sealed record BalancePlanStandard(string Kod, string Adi, string Grup, string AltGrup, bool Aktif, string NameEnglish);
public sealed record BankBalanceQuery(DateOnly To, string Rate = "buying", bool ActiveOnly = true, bool HideZero = false);
public sealed record BankBalanceMovement(int AccountId, decimal Debit, decimal Credit, decimal Commission, int Type, int Currency, decimal ForeignAmount, decimal Rate);
public sealed record BankBalanceTotals(decimal Local, decimal Foreign, decimal Debit, decimal Credit, decimal ForeignDebit, decimal ForeignCredit);
public static class BankBalanceReports
{
    public static void Validate(BankBalanceQuery query)
    {
        // Rate must be exactly "buying" or "selling", so any other spelling or case fails; a year
        // before 1900 or the maximum date also fails.
        if (query.To.Year < 1900 || query.To == DateOnly.MaxValue || query.Rate is not ("buying" or "selling"))
            throw new ArgumentException("Son tarih veya kur seçimi geçersiz.");
    }
    public static BankBalanceTotals Total(IEnumerable<BankBalanceMovement> movements)
    {
        decimal local = 0, foreignBalance = 0, debit = 0, credit = 0, foreignDebit = 0, foreignCredit = 0;
        // Empty input yields all-zero totals. Raw debit and credit are summed directly, while
        // BankRules.ApplyBalance updates the running balances through the ref locals.
        foreach (BankBalanceMovement movement in movements)
        {
            (decimal fd, decimal fc) = BankRules.ForeignAmounts(movement.Debit, movement.Credit, movement.Currency, movement.ForeignAmount);
            BankRules.ApplyBalance(movement.Debit, movement.Credit, movement.Commission, movement.Type, fd, fc, movement.Rate, ref local, ref foreignBalance);
            debit += movement.Debit; credit += movement.Credit; foreignDebit += fd; foreignCredit += fc;
        }
        return new(local, foreignBalance, debit, credit, foreignDebit, foreignCredit);
    }
    public static decimal Rate(DateOnly date, int currency, bool fixedRate, bool selling, IEnumerable<BankRateQuote> quotes)
        => BankRules.CurrentRate(date.ToDateTime(TimeOnly.MinValue), currency, fixedRate, quotes, selling);
    public static Dictionary<string, object> DatedRow(int id, string code, string name, string number, int currency, string currencyName, BankBalanceTotals totals, decimal rate)
    {
        // A currency code above 1 marks a foreign account, whose present value is foreign balance
        // times rate; e.g. foreign 100, rate 30 and local 2800 give 3000 and a difference of 200.
        bool hasForeign = currency > 1; decimal foreign = hasForeign ? totals.Foreign : totals.Local, present = hasForeign ? foreign * rate : totals.Local;
        // Local accounts reuse the local total as DovizBakiye, get rate 1 and a null difference; a
        // blank currency name falls back to the code number or TRY.
        return new() { ["Id"] = id, ["HesapKodu"] = code, ["HesapAdi"] = name, ["HesapNo"] = number, ["DovizBakiye"] = foreign, ["DovizTuru"] = string.IsNullOrWhiteSpace(currencyName) ? hasForeign ? currency.ToString() : "TRY" : currencyName, ["TryBakiye"] = totals.Local, ["Kur"] = hasForeign ? rate : 1m, ["GuncelTryBakiye"] = present, ["OlasiKurFarki"] = hasForeign ? present - totals.Local : null, ["DovizliHesap"] = hasForeign };
    }
    /// <summary>
    /// A row counts as zero only when both balances are below half a cent.
    /// </summary>
    public static bool IsZero(Dictionary<string, object> row) => Math.Abs(Convert.ToDecimal(row["TryBakiye"])) < .005m && Math.Abs(Convert.ToDecimal(row["DovizBakiye"])) < .005m;
}
}
