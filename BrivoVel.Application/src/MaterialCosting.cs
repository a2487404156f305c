/*
 * Summarizes a material's movements into quantity totals, days of stock cover and a unit cost.
 * Calculate sorts movements by date, then id. Totals and cover use movements up to the exact
 * moment now, while the FIFO valuation uses movements up to the end of now's day. The reported
 * cost is the larger of the FIFO unit cost and the last purchase unit cost.
 */
namespace BrivoVel.Application;

public sealed record MaterialStockSummary(
	decimal Incoming, decimal Outgoing, decimal Balance, decimal IncomingNet, decimal OutgoingNet,
	decimal StockDays, decimal Fifo, decimal LastPurchase, DateTime? LastPurchaseDate, decimal StockCost, decimal StockValue);

public static class MaterialMovementCalculations
{
	public static decimal Cost(MaterialCostMovement r) => (r.Net ?? 0) + (r.WarehouseCost ?? 0) + (r.Expense ?? 0) + (r.ForeignCost ?? 0) - (r.Income ?? 0);
	public static decimal UnitCost(MaterialCostMovement r)
	{
		var quantity = r.Quantity ?? 0;
		// Each per-unit part uses its stored unit value if present, else its total divided by
		// quantity; e.g. Net 100, WarehouseCost 20 and quantity 10 give 10 + 2 = 12. A null or
		// zero quantity yields 0.
		return quantity == 0 ? 0 : (r.Net ?? 0) / quantity + (r.WarehouseUnitCost ?? (r.WarehouseCost ?? 0) / quantity) +
			(r.ExpenseUnit ?? (r.Expense ?? 0) / quantity) + (r.ForeignUnit ?? (r.ForeignCost ?? 0) / quantity) -
			(r.IncomeUnit ?? (r.Income ?? 0) / quantity);
	}

	public static MaterialStockSummary Calculate(IEnumerable<MaterialCostMovement> source, DateTime now, string warehouse = "")
	{
		var sorted = source.OrderBy(r => r.Date).ThenBy(r => r.Id).ToArray();
		var visible = sorted.Where(r => r.Date <= now && (string.IsNullOrEmpty(warehouse) || r.Warehouse == warehouse)).ToArray();
		var balance = visible.Sum(r => (r.Quantity ?? 0) * r.Direction);
		var outgoing = visible.Where(r => r.Direction < 0 && r.Type is (short)MaterialEntryType.SatisFatura or
			(short)MaterialEntryType.SatisIrsaliye or (short)MaterialEntryType.Devir or
			(short)MaterialEntryType.Imalat or (short)MaterialEntryType.StokSarfiyati).Sum(r => r.Quantity ?? 0);
		var firstStock = visible.FirstOrDefault(r => r.Direction > 0)?.Date ?? DateTime.MinValue;
		// With no incoming movement, firstStock is DateTime.MinValue, so days is huge and the
		// average close to zero.
		var days = (decimal)(now - firstStock).TotalDays;
		var average = days == 0 ? 0 : outgoing / days;
		// With no outgoing rate, cover is reported as the fixed value 9999999.
		var stockDays = average == 0 ? 9999999m : balance / average;
		var all = sorted.Where(r => r.Date <= now.Date.AddDays(1).AddSeconds(-1) &&
			(string.IsNullOrEmpty(warehouse) || r.Warehouse == warehouse)).ToArray();
		var fifoTotal = all.Sum(r => (r.Quantity ?? 0) * r.Direction);
		var fifoQuantity = fifoTotal;
		var fifoValue = 0m;
		// Walks movements with Direction 1 newest first, taking whole movements while the
		// remaining balance covers them and a unit-cost share of the last one; e.g. a balance of
		// 15 over two inbound 10s values all of the newer 10 plus 5 of the older.
		foreach (var x in all.Where(r => r.Direction == 1).Reverse())
		{
			if (fifoQuantity <= 0) break;
			if (fifoQuantity >= (x.Quantity ?? 0))
			{
				fifoQuantity -= x.Quantity ?? 0;
				fifoValue += Cost(x);
			}
			else
			{
				fifoValue += UnitCost(x) * fifoQuantity;
				fifoQuantity = 0;
			}
		}
		var lastInitial = sorted.LastOrDefault(r => r.Date <= now && r.Direction == 1 &&
			(r.Type == (short)MaterialEntryType.AlisFatura || r.Type == (short)MaterialEntryType.Fifo));
		var last = lastInitial == null ? 0 : UnitCost(lastInitial);
		// Averages the FIFO value over the whole balance; a zero balance gives 0.
		var fifo = fifoTotal == 0 ? 0 : fifoValue / fifoTotal;
		var cost = Math.Max(fifo, last);
		return new MaterialStockSummary(visible.Where(r => r.Direction > 0).Sum(r => r.Quantity ?? 0),
			visible.Where(r => r.Direction < 0).Sum(r => r.Quantity ?? 0), balance,
			visible.Where(r => r.Direction > 0).Sum(r => r.Net ?? 0),
			visible.Where(r => r.Direction < 0).Sum(r => r.Net ?? 0), stockDays, fifo, last,
			lastInitial?.Date, cost, balance * cost);
	}
}
