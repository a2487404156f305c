/*
 * Computes producer-receipt amounts. Calculate normalizes units, validates the receipt and each
 * line, and builds one row per line. Each row takes the income-tax, pasture and social-security
 * deductions from gross, then the exchange-registration deduction from what remains. Totals are
 * rounded to totalScale. PriceFromPayable and RateFromAmount work the same chain backwards,
 * turning a requested amount into a price or a rate.
 */
namespace BrivoVel.Application;

/// <summary>Aggregate deductions for a receipt.</summary>
public sealed record ProducerReceiptAmounts(
    IReadOnlyList<ProducerReceiptLineAmounts> Lines,
    decimal Gross,
    decimal IncomeTax,
    decimal Pasture,
    decimal SocialSecurity,
    decimal ExchangeRegistration,
    decimal Payable,
    decimal ForeignPayable,
    decimal Vat = 0,
    decimal Net = 0);

/// <summary>Deterministic producer-receipt calculations.</summary>
public static class ProducerReceiptRules
{
    /// <summary>
    /// Only the upper end of the rate is capped, at 100. The result is rounded to 2 decimals away
    /// from zero; for example, 333.33 at 1% gives 3.3333, which becomes 3.33.
    /// </summary>
    private static decimal Deduct(decimal basis, decimal rate) =>
        decimal.Round(basis * Math.Min(100m, rate) / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>Normalizes units before validation; a blank unit becomes an empty string.</summary>
    public static ProducerReceiptInput NormalizeUnits(ProducerReceiptInput input) =>
        input.Lines is null
            ? input
            : input with
            {
                Lines = input.Lines.Select(line =>
                    line is null
                        ? line
                        : line with
                        {
                            Unit = string.IsNullOrWhiteSpace(line.Unit)
                                ? string.Empty
                                : line.Unit,
                        }).ToArray(),
            };

    /// <summary>Line unit price from a requested payable amount.</summary>
    public static decimal PriceFromPayable(ProducerReceiptLine line, decimal payable)
    {
        // Inverts Calculate's chain without Deduct's rounding or cap, so results can differ by a
        // cent. For example, rates 2, 1 and 1 with exchange 0.2 give 0.96 × 0.998 = 0.95808;
        // payable 958.08 and quantity 10 then give a price of 100.
        decimal factor = (1m - (line.IncomeTaxRate + line.PastureRate + line.SocialSecurityRate) / 100m)
            * (1m - line.ExchangeRegistrationRate / 100m);
        // The factor is zero when the first three rates sum to 100 or the exchange rate is 100.
        if (payable <= 0 || line.Quantity == 0 || factor == 0)
        {
            throw new ArgumentException(
                "Ödenecek tutar pozitif olmalı; miktar ve kalan oran sıfır olamaz.");
        }

        // Only a zero quantity is rejected, so a negative quantity yields a negative price.
        return payable / factor / line.Quantity;
    }

    /// <summary>Deduction rate from a requested deduction amount.</summary>
    public static decimal RateFromAmount(
        ProducerReceiptLine line,
        string field,
        decimal amount)
    {
        decimal gross = line.Quantity * line.Price;
        // Mirrors Calculate: the exchange-registration basis is gross minus the three rounded
        // deductions.
        decimal basis = field == "BorsaTescilUcretOrani"
            ? gross - Deduct(gross, line.IncomeTaxRate) - Deduct(gross, line.PastureRate) - Deduct(gross, line.SocialSecurityRate)
            : gross;
        // An unknown field name throws the same message as a zero basis.
        if (field is not ("GvStopajOrani"
                or "MeraFonuOrani"
                or "SgkPrimKesintisiOrani"
                or "BorsaTescilUcretOrani")
            || basis == 0)
        {
            throw new ArgumentException("Sıfır matrahta kesinti oranı hesaplanamaz.");
        }

        // Returns an unrounded percentage; for example, a basis of 1000 and an amount of 20 give
        // 2.
        return amount / (basis / 100m);
    }

    /// <summary>Calculates one receipt.</summary>
    public static ProducerReceiptAmounts Calculate(ProducerReceiptInput input, int totalScale = 2)
    {
        // Normalizing first turns null or blank units into empty strings, so the per-line null
        // check on Unit cannot reject them.
        input = NormalizeUnits(input);
        // Allows a total scale of 0–8, a currency id of at least 1, and 1–1000 lines.
        if (totalScale is < 0 or > 8 || input.CurrencyId < 1 || input.Lines is null || input.Lines.Length is < 1 or > 1000)
        {
            throw new ArgumentException(
                "Makbuz döviz kuru, toplam hassasiyeti veya kalem sayısı geçersiz.");
        }

        var rows = new List<ProducerReceiptLineAmounts>();
        // Sums row values, whose deductions are already rounded to 2 places, then rounds the sum
        // to totalScale.
        decimal Total(Func<ProducerReceiptLineAmounts, decimal> value) =>
            decimal.Round(rows.Sum(value), totalScale, MidpointRounding.AwayFromZero);

        foreach (ProducerReceiptLine line in input.Lines)
        {
            // The first invalid line throws, and no partial result is returned.
            if (line is null
                || line.Id < 0
                || line.MaterialId <= 0
                || line.Unit is null
                || line.UnitSequence is < 1 or > 4
                || line.UnitFactor <= 0
                || line.Quantity == 0
                || line.Unit.Length > 50
                || line.IncomeTaxCode is null
                || line.TagNumber is null
                || line.Description is null
                || line.IncomeTaxCode.Length > 50
                || line.TagNumber.Length > 100
                || line.Description.Length > 1000)
            {
                throw new ArgumentException("Makbuz kaleminin malzeme, birim, miktar veya açıklama alanı geçersiz.");
            }

            decimal gross = line.Quantity * line.Price;
            decimal income = Deduct(gross, line.IncomeTaxRate);
            decimal pasture = Deduct(gross, line.PastureRate);
            decimal social = Deduct(gross, line.SocialSecurityRate);
            decimal exchange = Deduct(gross - income - pasture - social, line.ExchangeRegistrationRate);
            // The seventh value is quantity × unit factor; the last two are always 0.
            rows.Add(new(gross, income, pasture, social, exchange, gross - income - pasture - social - exchange, line.Quantity * line.UnitFactor, 0, 0));
        }

        decimal g = Total(r => r.Gross), i = Total(r => r.IncomeTax), p = Total(r => r.Pasture), s = Total(r => r.SocialSecurity), e = Total(r => r.ExchangeRegistration);
        // Built from the rounded totals rather than from the rows' payables, so it can differ from
        // their sum by rounding.
        decimal payable = g - i - p - s - e;
        // Vat and Net are always 0, and ForeignPayable is copied unchanged from the input.
        return new(rows, g, i, p, s, e, payable, input.ForeignPayable, 0, 0);
    }
}
