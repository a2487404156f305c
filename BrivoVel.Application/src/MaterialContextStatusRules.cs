/*
 * Summarises one material's movements: current stock valued three ways, and per-month purchase and
 * sale totals for one year. Both methods count stock as Quantity times Direction, with a missing
 * quantity counted as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application;
public static class MaterialContextStatusRules
{
    public static (decimal Quantity, decimal Sale, decimal Fifo, decimal Average) Warehouse(IEnumerable<MaterialCostMovement> source)
    {
        // Sorted newest first, so FirstOrDefault returns the latest receipt and the FIFO loop uses
        // up the newest purchases first. No date cutoff applies here.
        var rows = source.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToArray();
        var quantity = rows.Sum(r => (r.Quantity ?? 0) * r.Direction);
        var sale = rows.FirstOrDefault(r => r.Direction == 1 && r.Type is 1 or 11);
        var average = rows.FirstOrDefault(r => r.Direction == 1);
        var remaining = quantity; decimal fifo = 0;
        // Only type 1 receipts price the stock. For 12 on hand, a newest purchase of 10 costing 50
        // plus an older unit cost of 6 gives 50 + 2 × 6 = 62.
        foreach (var add in rows.Where(r => r.Direction == 1 && r.Type == 1))
        {
            if (remaining <= 0) break;
            var q = add.Quantity ?? 0;
            if (remaining >= q) { remaining -= q; fifo += MaterialMovementCalculations.Cost(add); }
            else { fifo += MaterialMovementCalculations.UnitCost(add) * remaining; remaining = 0; }
        }
        // Sale and Average each multiply the quantity by the unit cost of one receipt. Each is 0
        // when no matching receipt exists.
        return (quantity, sale is null ? 0 : MaterialMovementCalculations.UnitCost(sale) * quantity, fifo, average is null ? 0 : MaterialMovementCalculations.UnitCost(average) * quantity);
    }
    public static List<Dictionary<string, object?>> Monthly(IEnumerable<MaterialCostMovement> source, int year)
    {
        // The upper bound keeps the December AddDays(1) inside the range DateTime allows.
        if (year is < 1753 or > 9998) throw new ArgumentException("Yıl geçersiz.");
        var rows = source.Where(r => r.Date.Year == year).ToArray();
        var result = new List<Dictionary<string, object?>>();
        for (var month = 1; month <= 12; month++)
        {
            var end = new DateTime(year, month, DateTime.DaysInMonth(year, month)).AddDays(1).AddSeconds(-1);
            var all = rows.Where(r => r.Date.Month == month && r.Date <= end).ToArray();
            var buys = all.Where(r => r.Type is 1 or 4 or 6).ToArray();
            var sales = all.Where(r => r.Type is 3 or 7 or 8 or 9).ToArray();
            var qty = buys.Sum(r => (r.Quantity ?? 0) * r.Direction);
            // Sales are negated so that outgoing amounts come out positive.
            var sold = -sales.Sum(r => (r.Quantity ?? 0) * r.Direction);
            result.Add(new() { ["id"] = month, ["Ay"] = CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.GetMonthName(month), ["AlisMiktar"] = qty, ["AlisTutari"] = buys.Sum(r => (r.Net ?? 0) * r.Direction), ["SatisMiktar"] = sold, ["SatisTutari"] = -sales.Sum(r => (r.Net ?? 0) * r.Direction), ["FarkMiktar"] = qty - sold });
        }
        var total = new Dictionary<string, object?> { ["id"] = 13, ["Ay"] = "Toplamlar" };
        // Row 13 adds up each numeric column over the twelve month rows.
        foreach (var key in new[] { "AlisMiktar", "AlisTutari", "SatisMiktar", "SatisTutari", "FarkMiktar" }) total[key] = Convert.ToDecimal(result.Sum(r => Convert.ToDouble(r[key])));
        result.Add(total); return result;
    }
}
