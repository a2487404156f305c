/*
 * Validates an invoice edit and computes its unrounded per-line amounts and rounded document
 * totals. `Calculate` is the public entry point and turns any arithmetic overflow into an
 * `ArgumentException`. `CalculateCore` checks the header first, then checks each line and prices
 * it in one pass. The totals, the VAT breakdown and the extra-tax splits then read back the line
 * results by index. That lookup works because `amounts` is filled in the same order as
 * `input.Lines`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public static class InvoiceCalculations
{
    public static InvoiceAmounts Calculate(InvoiceEditInput input)
    {
        try { return CalculateCore(input); } catch (OverflowException) { throw new ArgumentException("Fatura hesabı sayısal sınırı aşıyor. Miktar, fiyat ve tutarları kontrol edin."); }
    }
    private static InvoiceAmounts CalculateCore(InvoiceEditInput input)
    {
        if (input.Kind is not ("sales" or "purchases") || !InvoiceDocumentTypes.Editable(input.Type) || input.Id < 0 ||
            input.Lines == null || input.Lines.Length is < 1 or > 99999 || input.GeneralDiscount is < 0 or > 100) throw new ArgumentException("Standart fatura türünü ve 1–99.999 kalem aralığını kontrol edin.");
        if (input.Number == null || input.Number.Length > 100 || input.Description?.Length > 2000 || input.PrivateDescription?.Length > 2000 ||
            input.DocumentNumber?.Length > 100 || input.SpecialCode?.Length > 100 || input.AuthorizationCode?.Length > 100 || input.Department?.Length > 100) throw new ArgumentException("Fatura alanları geçersiz veya çok uzun.");
        InvoiceCurrencyRules.Validate(input.Currency ?? new(1, 1));
        var amounts = new List<InvoiceLineAmounts>();
        foreach (var line in input.Lines)
        {
            if (line is null || line.Id < 0 || line.MaterialId <= 0 || line.Quantity <= 0 || line.Price < 0 || line.Vat is < 0 or > 100 || line.Discounts == null || line.Discounts.Length != 6 ||
                line.Discounts.Any(d => d > 100) || line.Unit == null || line.Unit.Length > 50 || line.Description?.Length > 1000) throw new ArgumentException("Kalem miktarını, fiyatını, KDV ve altı iskonto oranını kontrol edin.");
            var serials = line.SerialIds;
            if (serials != null && (serials.Any(id => id <= 0) || serials.Distinct().Count() != serials.Length) || line.VariantId is < 0 || line.VariantBarcode?.Length > 100)
                throw new ArgumentException("Seri/varyant seçimi geçersiz.");
            InvoiceCurrencyRules.Validate(line.Currency ?? input.Currency ?? new(1, 1));
            DocumentLotRules.Validate(line.Lot); InvoiceLineExtraRules.Validate(line.Extra); InvoiceLineMeasurements.Validate(line.Extra?.Measurements, "Fatura");
            // With VAT included, the VAT is removed first, so the price becomes net of VAT. For
            // example, Price 118 at Vat 18 gives 118 / 1.18 = 100.
            var basePrice = input.VatIncluded ? line.Price / (1 + line.Vat / 100) : line.Price;
            var gross = line.Quantity * basePrice; var net = gross; var income = new decimal[6];
            // The six discounts cascade, and each one applies to what the previous ones left. For
            // example, 10% and then 10% on 100 take off 10 and then 9, which leaves 81.
            for (var j = 0; j < 6; j++) { income[j] = net * line.Discounts[j] / 100; net -= income[j]; }
            // The document-wide discount applies only after all six line discounts.
            var general = net * input.GeneralDiscount / 100; net -= general;
            var extraBase = InvoiceExtraTaxRules.Amount(input, line, net);
            var tax = net * line.Vat / 100 + extraBase * (line.ExtraTax?.VatRate ?? 0) / 100;
            // The withheld share is WithholdingPay / WithholdingDenominator of the tax. For
            // example, a tax of 18 at 2/10 withholds 3.6 and leaves 14.4. Without a positive
            // denominator, nothing is withheld.
            var withholding = line.Extra is { WithholdingDenominator: > 0 } w ? tax * (w.WithholdingPay / w.WithholdingDenominator) : 0; tax -= withholding;
            // The Discount argument is gross − net, so it includes the general discount.
            amounts.Add(new(gross, gross - net, general, net, tax, net + tax + InvoiceExtraTaxRules.SignedAmount(line, extraBase), basePrice, income, withholding, extraBase)
            {
                ForeignUnitPriceText = (basePrice / (line.Currency ?? input.Currency ?? new(1, 1)).Rate).ToString(CultureInfo.InvariantCulture)
            });
        }
        // Lines are grouped by VAT rate in ascending order, and each group's net and tax are
        // summed before they are rounded.
        var vatGroups = input.Lines.Select((line, index) => new { line.Vat, Amount = amounts[index] }).GroupBy(x => x.Vat).OrderBy(g => g.Key)
            .Select(g => new InvoiceVatBreakdown(g.Key, Round(g.Sum(x => x.Amount.Net)), Round(g.Sum(x => x.Amount.Tax)))).ToArray();
        var due = amounts.ToArray();
        // The line-discount total subtracts GeneralDiscount because each line's Discount already
        // includes it. Extra tax is split by the Stopaj flag into two separate totals.
        return new(due, Round(amounts.Sum(a => a.Gross)), Round(amounts.Sum(a => a.Discount - a.GeneralDiscount)), Round(amounts.Sum(a => a.GeneralDiscount)),
            Round(amounts.Sum(a => a.Net)), Round(amounts.Sum(a => a.Tax)), Round(amounts.Sum(a => a.Total)), vatGroups, Round(amounts.Sum(a => a.Withholding)), Round(amounts.Where((_, i) => input.Lines[i].ExtraTax?.Stopaj != true).Sum(a => a.ExtraTax)),
            Cost: null, Profit: null, Round(amounts.Where((_, i) => input.Lines[i].ExtraTax?.Stopaj == true).Sum(a => a.ExtraTax)), AverageDueDate: null);
    }
    /// <summary>
    /// Rounding happens only here, on totals, with midpoints rounded away from zero. So 2.345
    /// becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    internal static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
