/*
 * Builds a per-material shortage table across orders sorted by due date then id. Each material's
 * two stock values are summed and then consumed by the orders in that sequence, so later orders
 * show shortages first. Demands are summed per order and material before the walk. Cells and rows
 * also carry their quantities divided by the material's optional factor through Second.
 */
namespace BrivoVel.Application;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record TerminCell(
    int    OrderId,
    decimal Quantity,
    decimal Shortage,
    decimal SecondQuantity,
    decimal SecondShortage);

public sealed record TerminRow(
    TerminMaterial Material,
    decimal        Stock,
    decimal        Demand,
    decimal        EndStock,
    decimal        SecondEndStock,
    TerminCell[]   Cells)
{
    /// <summary>
    /// Null when the material has no first stock value; otherwise that value divided by the factor,
    /// e.g. 12 with factor 4 gives 3.
    /// </summary>
    public decimal? SecondStock1 => this.Material.Stock1 switch
    {
        not null => OrderAnalysisRules.Second(this.Material.Stock1!.Value, this.Material.Factor),
        null     => null,
    };

    public decimal? SecondStock2 => this.Material.Stock2 switch
    {
        not null => OrderAnalysisRules.Second(this.Material.Stock2!.Value, this.Material.Factor),
        null     => null,
    };
}

public sealed record TerminResult(
    TerminOrder[] Orders,
    TerminRow[]   Items);

public static class OrderAnalysisRules
{
    /// <summary>
    /// A null or zero factor returns the quantity unchanged, so no division by zero occurs.
    /// </summary>
    public static decimal Second(decimal quantity, decimal? factor) =>
        factor is null or 0m ? quantity : quantity / factor.Value;

    /// <summary>
    /// Returns how much of quantity the stock cannot cover once earlier orders have taken their
    /// share; a zero or negative quantity never has a shortage.
    /// </summary>
    public static decimal Shortage(decimal stock, decimal earlier, decimal quantity)
    {
        if (quantity <= 0m) return 0m;

        if (stock > earlier + quantity) return 0m;

        // Partial cover: stock 10, earlier 6 and quantity 5 give safe 4 and shortage 1. With safe
        // at or below zero, a non-negative stock leaves the whole quantity short, while a negative
        // stock adds its deficit, e.g. stock -2 and quantity 3 give 5.
        var safe = stock - earlier;
        if (safe > 0m) return quantity - safe;
        if (stock < 0m) return quantity - stock;

        return quantity;
    }

    public static TerminResult Calculate(
        IEnumerable<TerminMaterial> materials,
        IEnumerable<TerminOrder>    orders,
        IEnumerable<TerminDemand>   demands)
    {
        // Sorting by due date then id sets the sequence in which stock is consumed, so earlier-due
        // orders are served first.
        var orderArray = orders
            .OrderBy(o => o.Due)
            .ThenBy(o => o.Id)
            .ToArray();

        var demandMap = demands
            .GroupBy(d => (d.OrderId, d.MaterialId))
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Quantity));

        var rows = new List<TerminRow>();

        foreach (var material in materials)
        {
            // A missing stock value counts as zero.
            var stock    = (material.Stock1 ?? 0m) + (material.Stock2 ?? 0m);
            var earlier  = 0m;
            var demandSum= 0m;
            var cells    = new List<TerminCell>();

            foreach (var order in orderArray)
            {
                // A pair with no demand reads as 0, which Shortage maps to no shortage.
                var demand   = demandMap.GetValueOrDefault((order.Id, material.Id));
                var shortage = OrderAnalysisRules.Shortage(stock, earlier, demand);

                cells.Add(new TerminCell(
                    OrderId: order.Id,
                    Quantity: demand > 0 ? demand : 0m,
                    Shortage: shortage,
                    SecondQuantity: OrderAnalysisRules.Second(demand > 0 ? demand : 0m, material.Factor),
                    SecondShortage: OrderAnalysisRules.Second(shortage, material.Factor)));

                if (demand > 0)
                {
                    // Consumed stock is added rounded to one decimal, e.g. 2.25 adds 2.3, while
                    // demandSum keeps the exact total.
                    earlier    += Math.Round(demand, 1, MidpointRounding.AwayFromZero);
                    demandSum  += demand;
                }
            }

            // End stock uses the rounded consumption and can go negative.
            var endStock = stock - earlier;
            rows.Add(new TerminRow(
                Material: material,
                Stock: stock,
                Demand: demandSum,
                EndStock: endStock,
                SecondEndStock: OrderAnalysisRules.Second(endStock, material.Factor),
                Cells: cells.ToArray()));
        }

        return new TerminResult(orderArray, rows.ToArray());
    }
}
