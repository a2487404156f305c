/*
 * Builds one stock-opening report row for a material by reusing the general stock-status
 * calculation and adding opening and period quantity columns. Calculate adjusts consignment and
 * dispatch values on the movements, passes them to StockStatusRules.Calculate, and drops the Usd
 * and Eur net cost columns. It then sums cost movements, filtered by warehouse, date and
 * visibility, into the five ExtraFields columns. The static constructor builds Fields with
 * ExtraFields spliced into StockStatusRules.Fields.
 */
namespace BrivoVel.Application;

public static class StockOpeningRules
{
    public static readonly string[] ExtraFields = ["Devir Miktarı", "Iade Miktarı", "Alım Iade Miktarı", "Satis Miktarı", "Alim Miktarı"];

    public static readonly string[] Fields;

    public static Dictionary<string, object> Calculate(StockStatusFilter f, IReadOnlyDictionary<string, object> card, IEnumerable<StockStatusMovement> source, IEnumerable<StockStatusReservation> reservations, StockStatusRates rates, bool actual, decimal? sale, decimal? purchase)
    {
        // Materialized because the movements are enumerated several times: for the dispatch check,
        // the core projection and the cost filter.
        var all = source.ToArray();
        
        var validDispatch = all.Any(r =>
            r.ConsignmentDispatchId > 0 &&
            r.Cost.Type is MaterialCostMovementType.Stok_FisOnay
                or MaterialCostMovementType.EFatura_Satis &&
            r.Cost.Direction != 0 &&
            r.Cost.Quantity is not null &&
            f.Warehouses.Contains(r.Cost.Warehouse) &&
            r.Cost.Date <= ReportPrintRules.End(f.To) &&
            StockStatusRules.Visible(r.Hidden, f.Visibility, actual));
        
        // Dispatch ids are kept on all rows only when at least one qualifying dispatch exists;
        // otherwise every id is zeroed. Rows with zero direction lose their consignment flag.
        var core = all.Select(r => r with
        {
            Consignment = r.Consignment && r.Cost.Direction != 0,
            ConsignmentDispatchId = validDispatch ? r.ConsignmentDispatchId : 0
        });
        
        var result = StockStatusRules.Calculate(f, card, core, reservations, rates, actual, sale, purchase);
        
        result.Remove("Stok Toplam Maliyet (Net) Usd");
        result.Remove("Stok Toplam Maliyet (Net) Eur");
        
        var costs = all
            .Where(r =>
                f.Warehouses.Contains(r.Cost.Warehouse) &&
                r.Cost.Date <= ReportPrintRules.End(f.To) &&
                StockStatusRules.Visible(r.Hidden, f.Visibility, actual))
            .Select(r => r.Cost)
            .ToArray();

        // Movements before the start of From make up the carry-over quantity; the period columns
        // take only movements on or after it with a non-zero direction.
        var start = f.From.ToDateTime(TimeOnly.MinValue);
        var period = costs.Where(r => r.Date >= start && r.Direction != 0).ToArray();
        result["Devir Miktarı"] = Sum(costs.Where(r => r.Date < start), r => r.Quantity * r.Direction).GetValueOrDefault();
        // A zero quantity counts as 1 and a null one is skipped, so quantities 0, 4 and null sum
        // to 5; with no values Sum returns null and the column holds null, unlike Devir, which
        // falls back to 0.
        result["Iade Miktarı"] = Sum(period
                .Where(r => r.Type is MaterialCostMovementType.Cari_Devir or MaterialCostMovementType.Stok_Devir), r => r.Quantity is 0 ? 1 : r.Quantity);

        result["Alım Iade Miktarı"] = Sum(period.Where(r => r.Type is MaterialCostMovementType.Cari_Hesabi
                or MaterialCostMovementType.Stok_FisOnay), r => r.Quantity is 0 ? 1 : r.Quantity);

        result["Satis Miktarı"] = Sum(period.Where(r => r.Type is MaterialCostMovementType.Irsaliye_Satis
                or MaterialCostMovementType.EFatura_Satis
                or MaterialCostMovementType.Firmadan_Giris), r => r.Quantity is 0 ? 1 : r.Quantity);

        result["Alim Miktarı"] = Sum(period.Where(r => r.Type is MaterialCostMovementType.Irsaliye_Alim
                or MaterialCostMovementType.EFatura_Alim), r => r.Quantity is 0 ? 1 : r.Quantity);
        return result;
    }

    internal static decimal? Sum(IEnumerable<MaterialCostMovement> set, Func<MaterialCostMovement, decimal?> select)
    {
        var values = set.Select(select).Where(v => v is not null).ToArray();
        return values.Length == 0 ? null : values.Sum(v => v!.Value);
    }

    /// <summary>
    /// Static field initializers run before this body, so ExtraFields is already set. Positions 10
    /// and 11 of StockStatusRules.Fields are left out, and ExtraFields goes between positions 30
    /// and 31.
    /// </summary>
    static StockOpeningRules()
    {
        var fields = new List<string>();
        fields.AddRange(StockStatusRules.Fields.Take(10));
        fields.AddRange(StockStatusRules.Fields.Skip(12).Take(19));
        fields.AddRange(ExtraFields);
        fields.AddRange(StockStatusRules.Fields.Skip(31));
        Fields = fields.ToArray();
    }
}
