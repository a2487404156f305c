/*
 * Derives an ERP movement type and direction from a simple invoice type, computes a due date
 * within the ERP date range, and builds line amounts in which positive manual values replace
 * calculated ones.
 */
namespace BrivoVel.Application;

public sealed record SimpleImportedLineAmounts(
    decimal Gross,
    decimal Price,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Total,
    decimal[] Discounts,
    decimal ExtraTax = 0m);

public static class ErpSimpleInvoiceRules
{
    /// <summary>
    /// The type is offset by 20, so type 7 gives movement type 27.
    /// </summary>
    public static short MovementType(short type) =>
        (short)(20 + type);

    public static bool Outgoing(short type) =>
        type is >= 6 and <= 9;

    public static DateTime Due(DateTime date, DateTime supplied, int? days)
    {
        try
        {
            var value = days is null ? supplied : date.AddDays(days.Value);
            // A result outside this range, or an AddDays overflow, becomes a CardRuleException
            // with status 409.
            if (value < new DateTime(1753, 1, 1) || value.Year >= 9999) throw new ArgumentOutOfRangeException();

            return value;
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new CardRuleException("Fatura vadesi ERP tarih aralığını aşıyor. Kaynak vadesini veya varsayılan ödeme gününü kontrol edin.", 409);
        }
    }

    public static SimpleImportedLineAmounts Amounts(SimpleImportedInvoiceLine line)
    {
        var calculated = ErpImportedInvoiceRules.Amounts(line.Quantity, line.Price, line.Vat, line.Discounts);
        // Only values above zero count as manual; zero or negative keeps the calculated figure.
        var total = line.ManualTotal > 0 ? line.ManualTotal : calculated.Total;
        var tax = line.ManualTax > 0 ? line.ManualTax : calculated.Tax;
        var net = line.ManualNet > 0 ? line.ManualNet : calculated.Net;
        // With a manual net and no discount, the net becomes the gross and the unit price becomes
        // net divided by quantity.
        var manualNetWithoutDiscount = line.ManualNet > 0 && calculated.Discount == 0;
        // Extra tax is a percentage of the net, so a net of 200 at rate 5 gives 10.
        return new(manualNetWithoutDiscount ? net : calculated.Gross, manualNetWithoutDiscount ? net / line.Quantity : line.Price, calculated.Discount, net, tax, total, calculated.Discounts,
            line.ExtraTaxRate > 0 ? net / 100m * line.ExtraTaxRate : 0);
    }
}
