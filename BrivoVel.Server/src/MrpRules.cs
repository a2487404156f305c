/*
 * Checks MRP query filters and holds small MRP calculation rules: a shortage suggestion clamped at
 * zero, a price divided at SQL decimal(18,8) precision, and a rollup of production states into one
 * code.
 */
using System.Data.SqlTypes;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class MrpRules
{
    internal static void Validate(MrpQuery q)
    {
        // Year 0 means no year filter; any other year must fall within 1753 to 9998.
        if (q.Year != 0 && (q.Year < 1753 || q.Year > 9998))
        {
            throw new ArgumentException("MRP filtrelerini kontrol edin.");
        }

        if (q.SalesDays < 1 || q.OrderDays < 1
            || q.Warehouses?.Distinct().Count() != q.Warehouses?.Length
            || q.From > q.To || q.Category == null || q.Category.Length > 100
            || q.Status == null || q.MaterialId < 0
            || q.From?.Year < 1753 || q.To?.Year < 1753
            || q.To?.Date == DateTime.MaxValue.Date)
        {
            throw new ArgumentException("MRP filtrelerini kontrol edin.");
        }
    }

    /// <summary>
    /// Example: ordered 10 + consumption 5 + workOrders 0 − stock 8 − supplied 2 = 5; a negative
    /// result becomes 0.
    /// </summary>
    internal static decimal V1Suggestion(decimal stock, decimal supplied, decimal ordered, decimal consumption, decimal workOrders) =>
        Math.Max(0M, ordered + consumption + workOrders - stock - supplied);

    internal static decimal SqlPrice(decimal amount, decimal quantity)
    {
        var a = SqlDecimal.ConvertToPrecScale(new SqlDecimal(amount), 18, 8);
        var q = SqlDecimal.ConvertToPrecScale(new SqlDecimal(quantity), 18, 8);
        // A quantity that is zero at scale 8 ends in a 409 error instead of a division by zero.
        if (q.Value == 0) throw new CardRuleException("Fiyat kaynağının ana miktarı SQL hesap hassasiyetinde sıfırdır.", 409, null);
        return SqlDecimal.Divide(a, q).Value;
    }

    internal static int ProductionState(IEnumerable<int?> states)
    {
        var values = states.ToArray();
        // No states gives 0, all states 2 or 4 gives 2, and anything else, including a null state,
        // gives 1.
        return values.Length == 0 ? 0 : values.All(s => s is 2 or 4) ? 2 : 1;
    }
}
