/*
 * Pricing helpers: a deferred-payment surcharge, weight and subcontract amounts, and a
 * proportional split of nest costs over part lines.
 */
namespace BrivoVel.Application;

public sealed record LantekAllocationInput(decimal Weight, decimal Area, decimal Bending, decimal Subcontract);
public sealed record LantekAllocation(decimal Scrap, decimal Work, decimal Sheet, decimal Total);

public static class LantekJobRules
{
    /// <summary>
    /// Prorates a monthly percent rate over a 30-day month: price 100, rate 3 and 15 days give 100
    /// + 1 * 3 / 30 * 15 = 101.5.
    /// </summary>
    public static decimal DeferredPrice(decimal price, decimal monthlyRate, int days) => price + price / 100 * monthlyRate / 30 * days;

    public static decimal Weight(decimal unitWeight, decimal quantity) => unitWeight * quantity;

    /// <summary>
    /// A nonzero manual weight replaces unit weight times quantity.
    /// </summary>
    public static decimal Subcontract(decimal unitWeight, decimal quantity, decimal manualWeight, decimal price) => (manualWeight != 0 ? manualWeight : Weight(unitWeight, quantity)) * price;

    public static LantekAllocation[] Allocate(LantekAllocationInput[] lines, decimal cost, decimal scrapQuantity, decimal scrapPrice, decimal workQuantity, decimal workPrice, decimal sheetWeight, decimal sheetPrice)
    {
        if (cost <= 0) throw new ArgumentException("Maliyet hesaplanmamış.");
        // Each line is weighted by weight plus area; lines with 30 and 10 over a basis of 40 take
        // 0.75 and 0.25.
        var basis = lines.Sum(l => l.Weight + l.Area);
        if (basis == 0) throw new ArgumentException("Yerleşim kilogram ve alan toplamı sıfır; maliyet dağıtımı yapılamaz.");
        return lines.Select(l =>
        {
            var share = (l.Weight + l.Area) / basis;
            // Bending and subcontract go whole onto their own line's total and are not split.
            return new LantekAllocation(scrapQuantity * scrapPrice * share, workQuantity * workPrice * share, sheetWeight * sheetPrice * share, cost * share + l.Bending + l.Subcontract);
        }).ToArray();
    }
}
