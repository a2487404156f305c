/*
 * Values stock at recent receipt costs, builds one classic stock-status report row from a material
 * card, and updates the consignment flags on a movement. Fifo and Stock both take on-hand quantity
 * as the sum of Quantity times Direction, with a missing quantity counted as zero. Stock receives
 * a FIFO total that was already computed and spreads it into unit and total columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;
public static class MaterialClassicRules
{
    public static readonly HashSet<string> Monetary = new(["AlisFiyat", "SatisFiyat", "BrutSatis", "BrutAlim", "NetOrtDeger", "NetFifoDeger", "NetOrtTotal", "NetFifoTotal", "SatisFiyati", "SatisFiyatiDahil", "TamBirimFiyati"]);
    public static decimal Fifo(IEnumerable<MaterialCostMovement> source, DateTime until, bool purchaseOnly)
    {
        // Keeps movements up to 23:59:59 of the until day and sorts them oldest first, with Id
        // breaking ties, so the Reverse below walks receipts newest first.
        var rows = source.Where(r => r.Date <= until.Date.AddDays(1).AddSeconds(-1)).OrderBy(r => r.Date).ThenBy(r => r.Id).ToArray();
        var remaining = rows.Sum(r => (r.Quantity ?? 0) * r.Direction);
        var cost = 0m;
        // The newest receipts cover the net stock. With 15 on hand, a newest receipt of 10 costing
        // 100 is taken whole, leaving 5. Those 5 units at an older unit cost of 8 add 40, for a
        // total of 140. Zero or negative stock gives 0.
        foreach (var add in rows.Where(r => r.Direction == 1 && (!purchaseOnly || r.Type == 1)).Reverse())
        {
            if (remaining <= 0) break;
            if (remaining >= (add.Quantity ?? 0)) { remaining -= add.Quantity ?? 0; cost += MaterialMovementCalculations.Cost(add); }
            else { cost += MaterialMovementCalculations.UnitCost(add) * remaining; remaining = 0; }
        }
        return cost;
    }
    public static Dictionary<string, object?> Stock(IReadOnlyDictionary<string, object?> card, IEnumerable<StockStatusMovement> source, MaterialStockMenuFilter f, bool actual, decimal sale, decimal purchase, decimal fifo)
    {
        var rows = source.Where(r => r.Cost.Date <= ReportPrintRules.End(f.To) && StockStatusRules.Visible(r.Hidden, f.Visibility, actual)).Select(r => r.Cost).ToArray();
        var quantity = rows.Sum(r => (r.Quantity ?? 0) * r.Direction);
        object? V(string k) => card.GetValueOrDefault(k);
        decimal D(string k) => Convert.ToDecimal(V(k) ?? 0);
        // Converts stock into the second or third unit by dividing by that unit's multiplier. A
        // missing or zero multiplier leaves the quantity unchanged.
        decimal R(string k) => D(k) == 0 ? quantity : quantity / D(k);
        var values = new List<object?> { V("Kodu"), V("Adi"), V("Kategorikodu"), V("AltKategorikodu"), V("GrupKodu"), quantity, R("Brm2Carpan"), R("Brm3Carpan"), V("Brm1"), V("Brm2"), V("Brm3"), purchase, sale, quantity * sale, quantity * purchase };
        // Values are paired by index with DataTableStokDurumuRapor, so their count and order must
        // match it. The unit FIFO cost falls to 0 when stock is zero.
        values.Add(quantity == 0 ? 0 : fifo / quantity); values.Add(quantity == 0 ? 0 : fifo / quantity); values.Add(fifo); values.Add(fifo);
        values.Add(D("Brm1NetKg") * quantity); values.Add(D("Brm1BrutKg") * quantity); values.Add(D("Brm1Hacim") * quantity);
        values.Add(V("Brm1Barkodu")); values.Add(V("Brm2Barkodu")); values.Add(V("Resim1")); values.Add(V("Resim2"));
        values.AddRange(MaterialReportRules.LanguageFields.Select(V));
        return MaterialClassicFields.DataTableStokDurumuRapor.Select((field, i) => new KeyValuePair<string, object?>(field, values[i])).Append(new("id", V("MalzemeId"))).ToDictionary(x => x.Key, x => x.Value);
    }
}
public static class MaterialConsignmentRules
{
    public static MaterialConsignmentState Apply(MaterialConsignmentState before, int type, string action) => action switch
    {
        "hold" => new(true, false, 0),
        "deduct" => before with { Consignment = true, DeductStock = true },
        "none" => before.Consignment is true ? before with { Consignment = false, DeductStock = false, Direction = (short)(type is >= 5 and <= 9 or 16 or 18 ? -1 : 1) } : before,
        _ => throw new ArgumentException("Emanet işlemi geçersiz.")
    };
}
public sealed record MaterialConsignmentState(bool? Consignment, bool? DeductStock, short? Direction);
