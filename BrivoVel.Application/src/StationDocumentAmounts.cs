/*
 * Settles document line amounts for commodity and service entries, using an entered total when
 * non-zero and otherwise quantity times price.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public static class StationDocumentAmounts
{
    public static decimal Commodity(decimal quantity, decimal price, decimal enteredTotal)
    {
        StationEntryAmounts.ValidateQuantityPrice(quantity, price);
        return enteredTotal == 0M ? StationEntryAmounts.Product(quantity, price) : enteredTotal;
    }

    public static StationServiceAmounts Service(decimal quantity, decimal price, decimal enteredTotal)
    {
        var total = enteredTotal;
        // A total is derived only when both inputs are positive, so quantity 2 at price -3 leaves
        // 0 and throws on the next line.
        if (total == 0M && quantity > 0M && price > 0M) total = StationEntryAmounts.Product(quantity, price);
        if (total == 0M) throw new ArgumentException("Tutar Girişi Yapılmamış!");
        StationEntryAmounts.ValidateQuantityPrice(quantity, price);
        // LineGross is always quantity times price, even when the entered total differs.
        return new StationServiceAmounts(total, StationEntryAmounts.Product(quantity, price));
    }
}
