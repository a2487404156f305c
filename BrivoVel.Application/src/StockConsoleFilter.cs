/*
 * Holds the filter values a stock console query takes, with defaults.
 */
namespace BrivoVel.Application;

public sealed record StockConsoleFilter(DateOnly To, string[] Warehouses, string CodeFrom = "", string CodeTo = "", int CostMethod = 2, string GroupBy = "category");
