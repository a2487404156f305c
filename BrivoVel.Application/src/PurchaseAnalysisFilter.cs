/*
 * Immutable record of purchase analysis criteria. A date range and a warehouse list are required,
 * and unit, stock days, profit, order days and code or category filters have defaults.
 */
using System;

namespace BrivoVel.Application;

public sealed record PurchaseAnalysisFilter(
    DateOnly From,
    DateOnly To,
    string[] Warehouses,
    int Unit = 1,
    decimal StockDays = 20,
    decimal Profit = 15m,
    decimal OrderPastDays = 15,
    bool SafeStock = false,
    string CodeFrom = null,
    string CodeTo = null,
    string Category = null,
    string Subcategory = null,
    string Group = null,
    string Scope = null);
