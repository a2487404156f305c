/*
 * Values stock per warehouse from material cards and dated movements. Each eligible card gets one
 * unit cost from its newest matching movement or its own cost fields. That cost multiplies the
 * card's net quantity in each warehouse, and the results for all cards add into one total per
 * warehouse key.
 */
#nullable enable

namespace BrivoVel.Application;

public sealed record StockValuationMovement(
    int? Material,
    string? Warehouse,
    DateTime? Date,
    short? Type,
    short? Direction,
    decimal? Quantity,
    decimal? Net);

public static class FinancialStockValuation
{
    public static Dictionary<string, decimal> LastPurchase(
        IEnumerable<StockValuationCard> cards,
        IEnumerable<StockValuationMovement> movements,
        Action<int, string, decimal>? zeroReference = null)
    {
        var materialLookup = movements.Where(m => m.Material is not null)
            .ToLookup(m => m.Material!.Value);
        var values = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var card in cards.Where(c => c.Type is 0 or 1 or 2 or 3 or 7 or 8 or 9 or 10))
        {
            // Newest first, so Unit picks the latest movement of each kind; a card with no
            // movements yields an empty array and adds nothing.
            var rows = materialLookup[card.Id].OrderByDescending(m => m.Date).ToArray();
            // Each later source is tried only while cost is still zero.
            var cost = Unit(rows, m => m.Type == 1);
            if (cost == 0) cost = Unit(rows, m => m.Type == 26);
            if (cost == 0) cost = Unit(rows, m => m.Direction == 1);
            if (cost == 0) cost = card.Cost ?? 0;
            if (cost == 0 && card.Currency == 1) cost = card.CurrencyCost ?? 0;
            if (cost == 0) cost = Unit(rows, m => m.Type == 90);
            foreach (var warehouse in rows.GroupBy(m => m.Warehouse ?? ""))
            {
                // A null Quantity or Direction drops that movement from the sum; a null warehouse
                // counts under the empty key.
                var quantity = warehouse.Sum(m => m.Quantity * m.Direction) ?? 0;
                if (quantity != 0 && cost == 0) zeroReference?.Invoke(card.Id, warehouse.Key, quantity);
                values[warehouse.Key] = values.GetValueOrDefault(warehouse.Key) + quantity * cost;
            }
        }
        return values;
    }

    private static decimal Unit(StockValuationMovement[] rows, Func<StockValuationMovement, bool> predicate)
    {
        var row = rows.FirstOrDefault(predicate);
        // Net 50 over quantity 4 gives 12.5; a zero quantity divides by 1, giving 50, and a null
        // Quantity gives 0.
        return row is null ? 0 : (row.Net ?? 0) / (row.Quantity == 0 ? 1 : row.Quantity) ?? 0;
    }
}

public sealed record FixedAssetDepreciationInput(int Id, DateTime Acquired, decimal Life, decimal Rate, int Method, bool Prorated, decimal Basis);
public sealed record FixedAssetDepreciationRow(DateTime Date, decimal Amount, decimal Accumulated, decimal Remaining);
