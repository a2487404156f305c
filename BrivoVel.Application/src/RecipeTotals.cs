/*
 * Holds every figure Calculate produces, from per-line amounts through charges and weights to the
 * total and its per-kg, per-output and currency costs.
 */
namespace BrivoVel.Application
{
    /// <summary>
    /// TotalIncludingWaste is Total plus WasteAmount, which is zero in simple mode.
    /// </summary>
    public sealed record RecipeTotals(
        RecipeLineAmount[] Lines,
        decimal MaterialAmount,
        decimal PackagingAmount,
        decimal ExpenseAmount,
        decimal WasteAmount,
        decimal GrossWeight,
        decimal NetWeight,
        decimal Volume,
        decimal Other1,
        decimal Other2,
        decimal Profit,
        decimal Customs,
        decimal Fob,
        decimal Commission,
        decimal Total,
        decimal TotalIncludingWaste,
        decimal CostPerKg,
        decimal CurrencyCost,
        decimal CurrencyTotal,
        decimal Unit1Cost,
        decimal Unit2Cost)
    {
        /// <summary>
        /// These unit costs are init-only properties rather than positional parameters, and
        /// Calculate sets them through an object initializer.
        /// </summary>
        public decimal Unit3Cost { get; init; }
        public decimal Unit1CurrencyCost { get; init; }
        public decimal Unit2CurrencyCost { get; init; }
        public decimal Unit3CurrencyCost { get; init; }
    };
}
