/*
 * Validates a quote editor request and computes the amounts for its lines and for the whole quote.
 * Validate checks the header, the numbering mode, field lengths and every line, and throws
 * ArgumentException at the first rule that fails. Calculate passes each line to
 * CalculateLineDetails with the line's own currency, or the header currency when the line has
 * none. Summarize then adds up the line amounts and converts the total by the header rate. Lines
 * whose amount was typed as "gross" or "total" have their unit price derived backwards in double
 * arithmetic. All other lines go through ErpLineAmounts.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using BrivoVel.Contracts;
using static BrivoVel.Application.QuoteContractRules;

namespace BrivoVel.Application;

public static class QuoteEditorRules
{
    /// <summary>The ID of a stored dbo.TeklifDetaylari row, 0 when it has none.</summary>
    public static int LineId(IReadOnlyDictionary<string, object?> row) => row.GetValueOrDefault("ID") is null or DBNull ? 0 : Convert.ToInt32(row["ID"]);
    public static void Validate(QuoteEditorInput input, bool saving)
    {
        // The return values are discarded, so these two calls matter only for any checks they
        // perform on the kind and the currency.
        QuoteMode.Get(input.Kind); InvoiceCurrencyRules.Validate(input.Currency);
        // An Id and a CopyFromId cannot both be positive. Editing (Id > 0) needs Version, and
        // copying needs CopyVersion. The year must be 1900–9998 and Status must be 0 or 1.
        // WarehouseId must be positive, while salesperson and shipping branch may be 0.
        if (input.Id < 0 || input.CopyFromId < 0 || input.Id > 0 && input.CopyFromId > 0 || input.Id > 0 && string.IsNullOrEmpty(input.Version) || input.CopyFromId > 0 && string.IsNullOrEmpty(input.CopyVersion) || string.IsNullOrEmpty(input.Scope) || input.CustomerId < 0 || input.Date.Year is < 1900 or >= 9999 || string.IsNullOrWhiteSpace(input.Department) || input.WarehouseId <= 0 || input.SalespersonId < 0 || input.ShippingBranchId < 0 || input.Status is < 0 or > 1) throw new ArgumentException("Teklif başlık/kapsam alanları veya kayıt sürümü geçersiz.");
        // Number and RequestId are required only when saving, so a plain recalculation can pass
        // without them.
        if (saving && (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Number))) throw new ArgumentException("Fiş numarası ve kayıt isteği gereklidir.");
        // && binds tighter than ||. Stored quotes (Id > 0) must use "manual" numbering, and
        // "standard" or "dynamic" numbering need a positive NumberTemplateId.
        if (input.NumberingMode is not ("manual" or "standard" or "dynamic") || (input.Id > 0 && input.NumberingMode != "manual" || input.NumberingMode != "manual" && input.NumberTemplateId <= 0)) throw new ArgumentException("Teklif numara şablonu geçersiz.");
        // The null check comes before the null-row check and the loop below, which both
        // dereference Lines.
        if (input.Lines is null || input.Lines.Length > 99_999) throw new ArgumentException("Tek istekte en fazla 99.999 teklif kalemi desteklenir.");
        // Empty strings pass; only null values or values longer than 100 characters are rejected.
        foreach (var field in new[] { input.Number, input.DocumentNumber, input.SpecialCode, input.AuthorizationCode }) if (field is null || field.Length > 100) throw new ArgumentException("Teklif kod alanı geçersiz veya çok uzun.");
        if (input.Description is null || input.PrivateDescription is null || input.Description.Length > 4000 || input.PrivateDescription.Length > 4000) throw new ArgumentException("Teklif açıklaması geçersiz.");
        if (input.Lines.Any(l => l is null || l.Value is null)) throw new ArgumentException("Teklif kalemi geçersiz.");
        foreach (var row in input.Lines)
        {
            var l = row.Value;
            // "" keeps the standard calculation. "gross" and "total" make EnteredAmount drive the
            // price in CalculateLineDetails.
            if (row.AmountEntry is not ("" or "gross" or "total"))
                throw new ArgumentException("Teklif tutar giriş biçimi geçersiz.");
            // A new quote (Id 0) cannot carry stored line IDs. Every line needs exactly six
            // discounts, none above 100, and a withholding pay no larger than its denominator. A
            // null MaterialVersion fails because its length compares as null, not 64.
            if (l.Id < 0 || input.Id == 0 && l.Id != 0 ||
                l.MaterialId <= 0 || l.UnitSequence is < 1 or > 4 || l.UnitFactor <= 0 || l.Unit is null ||
                l.Discounts is null || l.Discounts.Length != 6 || l.Discounts.Any(d => d > 100) ||
                l.WithholdingPay < 0 || l.WithholdingDenominator < 0 || l.WithholdingPay > l.WithholdingDenominator ||
                l.MaterialVersion?.Length != 64 || l.Description is null || l.DetailDescription is null ||
                row.WarehouseId < 0 || row.SerialId < 0 || row.VariantId < 0 || row.WorkId < 0 ||
                row.CopyLineId < 0 || l.ProjectId < 0 || l.PaymentId < 0 || l.CostCenterId < 0)
                throw new ArgumentException("Teklif kalemi, birim, iskonto, tevkifat veya malzeme sürümü geçersiz.");
            // Uses the same header-currency fallback as Calculate, so the rate that is validated
            // is the rate used for pricing.
            var lineCurrency = l.Currency ?? input.Currency;
            if (lineCurrency.Type is <= 0 or > short.MaxValue || lineCurrency.Rate is <= 0 or > 100_000_000M)
                throw new ArgumentException("Teklif satırı döviz türü ve pozitif kuru geçersiz.");
            InvoiceLineMeasurements.Validate(l.Measurements, "Teklif");
            // The "currency" mode needs ForeignPrice; the "local" mode does not.
            if (l.PriceMode is not ("local" or "currency") || (l.PriceMode == "currency" && !l.ForeignPrice.HasValue))
                throw new ArgumentException("Teklif fiyat modu geçersiz.");
        }
        // Only positive IDs are checked, so any number of new lines with ID 0 may coexist.
        if (input.Lines.Where(l => l.Value.Id > 0).GroupBy(l => l.Value.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Teklif kalem kimliği tekrarlı.");
    }
    public static decimal MeasuredQuantity(IReadOnlyDictionary<string, decimal?> values, decimal density, int cuttingType, int conversion)
        => InvoiceLineMeasurements.Quantity(values, density, cuttingType, conversion);

    /// <summary>
    /// Each line gets the same vatIncluded flag. CardRuleException from a line passes through
    /// unchanged. OverflowException, for example from a decimal sum or cast, is rethrown as
    /// ArgumentException with the original as its inner exception.
    /// </summary>
    public static OrderAmounts Calculate(QuoteEditorInput input, bool vatIncluded,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        try
        {
            var amounts = input.Lines.Select(row => CalculateLine(row, vatIncluded, row.Value.Currency ?? input.Currency, profile)).ToArray();
            return Summarize(input.Currency, amounts, profile);
        }
        catch (OverflowException exception)
        {
            throw new ArgumentException("Teklif hesabı desteklenen sayısal aralığı aşıyor. Miktar, fiyat ve oranları kontrol edin.", exception);
        }
    }

    public static OrderAmounts Summarize(InvoiceCurrency currency, OrderLineAmounts[] amounts,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        // This check is repeated here because Summarize is public and can be called without
        // Calculate.
        if (!Enum.IsDefined(profile)) throw new ArgumentException("Teklif hesaplama profili geçersiz.");
        var total = amounts.Sum(a => a.Total);
        // The Printing profile keeps the full quotient, and Standard passes it through Money. With
        // a total of 1000 and a rate of 3, Printing keeps 333.333…
        return new(amounts, amounts.Sum(a => a.Gross), amounts.Sum(a => a.Discount), amounts.Sum(a => a.Net),
            amounts.Sum(a => a.Tax), amounts.Sum(a => a.Withholding), total,
            profile == QuoteCalculationProfile.Printing ? total / currency.Rate : Money(total / currency.Rate));
    }

    public static OrderLineAmounts CalculateLine(QuoteEditorLine row, bool vatIncluded, InvoiceCurrency currency,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard) =>
        CalculateLineDetails(row, vatIncluded, currency, profile).Amounts;

    public static (OrderLineAmounts Amounts, decimal VatIncludedPrice) CalculateLineDetails(
        QuoteEditorLine row, bool vatIncluded, InvoiceCurrency currency,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        if (!Enum.IsDefined(profile)) throw new ArgumentException("Teklif hesaplama profili geçersiz.");
        var l = row.Value;
        // An empty AmountEntry leaves the stored price in charge and delegates to ErpLineAmounts,
        // with a flag that is true only for the Printing profile.
        if (row.AmountEntry == "")
        {
            var unchanged = ErpLineAmounts.Calculate(l, vatIncluded, currency, profile == QuoteCalculationProfile.Printing);
            // In currency mode the VAT-included price is rebuilt from the computed UnitPrice. In
            // local mode the line's Price is returned as it is.
            return (unchanged, l.PriceMode == "currency" ? unchanged.UnitPrice * (vatIncluded ? 1m + l.Vat / 100m : 1m) : l.Price);
        }
        // The unit price below divides by Quantity, so a zero quantity is rejected first.
        if (l.Quantity == 0) throw new CardRuleException("Tutar üzerinden fiyat hesaplamak için miktar sıfırdan farklı olmalıdır.");
        // Work is done in double and converted back to decimal at the end. Any conversion that
        // does not fit raises the OverflowException that Calculate catches.
        var amount = (double)row.EnteredAmount;
        double discounted, untaxed, tax;
        if (row.AmountEntry == "gross")
        {
            // Discounts compound on the remaining amount. With 1000 and discounts of 10 and 5, the
            // amount goes 900, then 855. With VAT 20, tax is 171 and the amount is 1026.
            untaxed = amount; discounted = untaxed;
            foreach (var discount in l.Discounts) discounted -= discounted / 100d * (double)discount;
            discounted = Math.Max(0d, discounted); tax = discounted / 100d * (double)l.Vat;
            amount = discounted + tax;
        }
        else
        {
            // A "total" entry includes VAT. With 1200 and VAT 20, tax = 1200 − 1000 = 200 and the
            // discounted amount is 1000.
            tax = amount - amount / (100d + (double)l.Vat) * 100d;
            discounted = amount - tax; untaxed = discounted;
            // Undoes the discounts in reverse order. With discounts 10 and 5, the amount goes 1000
            // / 0.95 ≈ 1052.63, then / 0.90 ≈ 1169.59.
            foreach (var discount in l.Discounts.Reverse())
            {
                // A 100% discount would divide by 100 − 100 = 0.
                if (discount == 100) throw new CardRuleException("%100 iskonto ile genel tutardan fiyat hesaplanamaz.");
                untaxed += untaxed * 100d / (100d - (double)discount) - untaxed;
            }
        }
        // withholding: (tax/denominator) × pay
        var withholding = tax > 0d && l.WithholdingPay != 0 && l.WithholdingDenominator != 0
            ? tax / (double)l.WithholdingDenominator * (double)l.WithholdingPay : 0d;
        // With tax 171 and withholding 5/10, withholding is 85.5 and the remaining tax is 85.5.
        // For a "total" entry the amount stays as entered.
        tax -= withholding;
        if (row.AmountEntry == "gross") amount = discounted + tax;   // revalued after withholding
        var unitPrice = untaxed / (double)l.Quantity;
        // VAT is added to the unit price only when vatIncluded is set, and it uses the full rate
        // without withholding.
        var payablePrice = unitPrice + (vatIncluded ? unitPrice / 100d * (double)l.Vat : 0d);
        var rate = (double)currency.Rate;
        // Finiteness is checked before the decimal casts; a huge but finite value still overflows
        // in the cast.
        if (!double.IsFinite(unitPrice) || !double.IsFinite(amount))
            throw new CardRuleException("Tutar hesabı sonlu bir fiyat üretmedi. Miktar ve oranları kontrol edin.");
        // The last two values divide by the currency rate and are forced to 0 when the amount is
        // 0.
        return (new OrderLineAmounts((decimal)untaxed, (decimal)(untaxed - discounted), (decimal)discounted,
            (decimal)tax, (decimal)withholding, (decimal)amount, (decimal)unitPrice,
            amount == 0 ? 0 : (decimal)(payablePrice / rate), amount == 0 ? 0 : (decimal)(amount / rate)),
            (decimal)payablePrice);
    }
}
