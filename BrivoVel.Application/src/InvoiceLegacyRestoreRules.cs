/*
 * Checks whether a restored invoice agrees with itself. The lines' nets must share the header
 * currency type and sum to the total, and the header's foreign amount must match either a
 * recomputed foreign value or, multiplied by the rate, the total.
 */
namespace BrivoVel.Application;

public static class InvoiceLegacyRestoreRules
{
    public static bool SameDocumentMoney(decimal left, decimal right) => InvoiceRetailRules.SameMoney(left, right);
    public static bool SingleCurrencyTotals(InvoiceCurrency header, decimal total,
        IEnumerable<(InvoiceCurrency Currency, decimal Net)> lines)
    {
        // Enumerated once because the lines are read twice; an empty set of lines fails.
        var materialized = lines.ToArray();
        return materialized.Length != 0 && materialized.All(line =>
            InvoiceCurrencyRules.Valid(line.Currency) && line.Currency.Type == header.Type) &&
            SameDocumentMoney(materialized.Sum(line => line.Net), total);
    }
    public static bool HeaderForeignCoherent(decimal total, decimal foreign, InvoiceCurrency currency)
    {
        if (!InvoiceCurrencyRules.Valid(currency)) return false;
        // Arithmetic overflow in either comparison counts as incoherent rather than propagating.
        try { return foreign == InvoiceCurrencyRules.Foreign(total, currency, 5) || foreign >= 0 && SameDocumentMoney(foreign * currency.Rate, total); }
        catch (OverflowException) { return false; }
    }
}
