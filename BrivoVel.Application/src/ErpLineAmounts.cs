/*
 * Turns one order line's price, quantity, discounts, VAT and withholding into its line amounts.
 * The math runs in double, and each figure is converted back to decimal for the result record.
 */
namespace BrivoVel.Application;

/// <summary>ERP order line money rules.</summary>
public static class ErpLineAmounts
{
    public static OrderLineAmounts Calculate(
        OrderLineInput line,
        bool vatIncluded,
        InvoiceCurrency currency,
        bool preserveForeignPriceWhenTotalZero = false)
    {
        var unit = (double)line.Price;
        var vat = (double)line.Vat;
        if (line.PriceMode == "currency")
        {
            // The foreign price is net, as the currency command fills it from the net unit price,
            // so a VAT-inclusive document changes nothing here.
            unit = (double)line.ForeignPrice!.Value * (double)currency.Rate;
        }
        else if (vatIncluded)
        {
            // A VAT-inclusive price is reduced to net. For example, price 118 with VAT 18 gives
            // 118 / 118 * 100 = 100.
            unit = unit / (100 + vat) * 100;
        }

        var grossTotal = (double)line.Quantity * unit;
        var net = grossTotal;
        // Discounts compound on the running net rather than adding up, so 100 with discounts 10
        // and 10 gives 90, then 81.
        foreach (var discount in line.Discounts)
            net -= net / 100 * (double)discount;
        net = Math.Max(0, net);

        var discountAmount = grossTotal - net;
        var vatAmount = net / 100 * vat;
        // Withholding takes a pay/denominator share of the VAT, only when the VAT is positive and
        // both parts are nonzero. For example, VAT 18 with pay 5 and denominator 10 withholds 9,
        // which leaves 9 of VAT.
        var withholding = vatAmount > 0 && line.WithholdingPay != 0 && line.WithholdingDenominator != 0
            ? vatAmount / (double)line.WithholdingDenominator * (double)line.WithholdingPay
            : 0;
        vatAmount -= withholding;

        // When the total is zero, the foreign unit price is zero. The exception is currency mode
        // with the preserve flag set, which keeps the entered foreign price.
        return new OrderLineAmounts(
            (decimal)grossTotal,
            (decimal)discountAmount,
            (decimal)net,
            (decimal)vatAmount,
            (decimal)withholding,
            (decimal)(net + vatAmount),
            (decimal)unit,
            (net + vatAmount) != 0 || (preserveForeignPriceWhenTotalZero && line.PriceMode == "currency")
                ? line.PriceMode == "currency"
                    ? line.ForeignPrice!.Value
                    : (decimal)(unit / (double)currency.Rate)
                : 0,
            (net + vatAmount) == 0 ? 0 : (decimal)((net + vatAmount) / (double)currency.Rate),
            null);
    }
}
