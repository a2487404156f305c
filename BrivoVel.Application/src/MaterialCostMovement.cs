/*
 * Holds one stock movement, read by the cost rules: a date, direction and type codes, and optional
 * quantity, cost and income amounts.
 */
namespace BrivoVel.Application;

/// <summary>
/// Id breaks ties between movements that share a date.
/// </summary>
public sealed record MaterialCostMovement(
    long Id,
    System.DateTime Date,
    int Direction,
    int Type,
    decimal? Quantity,
    decimal? Net,
    decimal? WarehouseCost,
    decimal? WarehouseUnitCost,
    decimal? Expense,
    decimal? ExpenseUnit,
    decimal? ForeignCost,
    decimal? ForeignUnit,
    decimal? Income,
    decimal? IncomeUnit,
    string Warehouse);
