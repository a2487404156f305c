/*
 * Computes sheet, work and scrap costs, their net total and a per-weight unit cost from one input.
 */
namespace BrivoVel.Application;

public sealed record LantekCosts(decimal Sheet, decimal Work, decimal Scrap, decimal Total, decimal UnitCost, decimal StoredTotal, decimal SystemScrap);

public static class LantekCostRules
{
    public static LantekCosts Calculate(LantekCostInput input)
    {
        // Takes the larger of computed and user weight, so a user override can only raise it.
        var weight = Math.Max(input.Weight, input.UserWeight);
        var multiplier = input.PerSheet ? input.Sheets : 1m;
        var sheet = weight * multiplier * input.SheetPrice;
        var work = input.WorkQuantity * multiplier * input.WorkPrice;
        var scrap = input.ScrapQuantity * multiplier * input.ScrapPrice;
        var grand = sheet + work + input.Subcontract + input.Bending - scrap;
        // Zero weight gives unit cost 0 instead of dividing; the stored total omits subcontract
        // and bending, and the last field is user weight above computed weight, floored at 0.
        return new(sheet, work, scrap, grand, weight == 0 ? 0 : grand / weight, grand - input.Subcontract - input.Bending, Math.Max(0, input.UserWeight - input.Weight));
    }
}
