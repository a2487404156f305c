/*
 * Report filter: date range, warehouses, categories, cost method, status and visibility.
 */
namespace BrivoVel.Application;

public sealed record StockStatusFilter(
    DateOnly From,
    DateOnly To,
    string[] Warehouses,
    string[] Categories,
    int CostMethod = 0,
    string Status = "active",
    string Visibility = "all");
