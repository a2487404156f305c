/*
 * Two immutable records: one holds a shift's sales and payment totals and derives sales,
 * collection and balance figures from them, and the other holds the fields of one timeline entry.
 */
using System;

namespace BrivoVel.Application
{
    public sealed record StationShiftSummary(
        decimal CustomerSales,
        decimal FleetSales,
        decimal CommoditySales,
        decimal FuelSales,
        decimal Cash,
        decimal Card,
        decimal Credit,
        decimal FleetCredit,
        decimal IncomeDocuments,
        decimal ExpenseDocuments,
        decimal Transfers,
        decimal Expenses,
        decimal CashExpenses,
        decimal Shortage,
        decimal Surplus)
    {
        public decimal TotalSales => FuelSales + CommoditySales;
        /// <summary>
        /// Because TotalSales already includes CommoditySales, this works out to FuelSales minus
        /// fleet and customer sales; e.g. fuel 1000, commodity 200, fleet 300, customer 100 gives
        /// 600.
        /// </summary>
        public decimal RetailSales => TotalSales - FleetSales - CustomerSales - CommoditySales;
        /// <summary>
        /// Shortage is added as if it were collected, and ExpenseDocuments is the only term
        /// subtracted.
        /// </summary>
        public decimal TotalCollections => Cash + Card + Credit + FleetCredit + IncomeDocuments + Transfers + Shortage - ExpenseDocuments;
        /// <summary>
        /// Zero means sales exactly match collections plus expenses and surplus.
        /// </summary>
        public decimal Difference => TotalSales - TotalCollections - Expenses - Surplus;
    }

    public sealed record StationTimelineInput(
        int Id,
        int OrderId,
        int Sequence,
        int MachineId,
        string Machine,
        string Operation,
        string Material,
        decimal Quantity,
        decimal Preparation,
        decimal Processing,
        DateTime? PlannedStart,
        DateTime? PlanningTime);
}
