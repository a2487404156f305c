/*
 * Turns automation sales into stock consumption lines, keeping only non-transfer,
 * positive-quantity sales whose code matches the lookup entry for their material id.
 */
namespace BrivoVel.Application;


public static class StationAutomationStock
{
    /// <summary>
    /// Sales sharing a trimmed code and price merge into one line: quantities 3 and 4 at price 5
    /// become quantity 7, a negative price becomes 0, and the first sale's material id is kept.
    /// </summary>
    public static IReadOnlyList<MaterialConsumptionLine> Lines(IReadOnlyList<StationAutomationSale> sales,
        IReadOnlyDictionary<int, string> materialCodes)
        => sales
            .Where(s => !StationAutomationRules.Transfer(s.Row.Fleet) && s.Row.Quantity > 0
                && !string.IsNullOrWhiteSpace(s.Row.MaterialCode)
                && materialCodes.TryGetValue(s.MaterialId, out var code) && code.Trim() == s.Row.MaterialCode.Trim())
            .GroupBy(s => new {
                Code = s.Row.MaterialCode.Trim(),
                Price = s.Row.Price
            })
            .Select(g => new MaterialConsumptionLine(g.First().MaterialId, g.Sum(s => s.Row.Quantity), Math.Max(g.Key.Price, 0),
                "Vardiya Otomasyon Stok Çıkışı")).ToArray();
}
