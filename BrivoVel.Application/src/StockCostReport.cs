/*
 * Positional records carry a stock cost report's filter, cost movements, prices, funding lines and
 * result items.
 */
namespace BrivoVel.Application;

using System.Text.Json.Nodes;

/// <summary>
/// Record equality compares these arrays by reference, so filters with identical contents in
/// separate arrays are unequal.
/// </summary>
public sealed record StockCostFilter(DateOnly Date, string[] Warehouses, string[] Categories, string[] Groups, int Method = 0, bool ProducedOnly = false, decimal Interest = 0);

public sealed record StockCostMovement(MaterialCostMovement Cost, string Number, string TypeName, decimal Rate = 1, string Currency = "TRY");

public sealed record StockCostPrice(int Type, decimal Price);

public sealed record StockCostFundingLine(int Id, decimal Quantity, decimal Days, decimal UnitCost, decimal Total);

public sealed record StockCostFundingRequest(decimal Interest, StockCostFundingLine[] Lines);

/// <summary>
/// Row and Preview also compare by reference, and their contents stay mutable.
/// </summary>
public sealed record StockCostItem(Dictionary<string, object> Row, Dictionary<string, object>[] Preview, decimal Quantity, decimal Total, decimal Funding, decimal DayWeight);
