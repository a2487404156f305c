/*
 * Checks a sales document filter and computes percentage ratios, with Margin expressing sales
 * minus cost as a share of sales.
 */
namespace BrivoVel.Application;
public sealed record SalesDispatchConsoleFilter(
    DateOnly From, DateOnly To, int[] Types);
public static class SalesDispatchConsoleRules
{
    public static readonly int[] DocumentTypes=[8,7,9,18,3,13];
    public static void Validate(SalesDispatchConsoleFilter filter)
    {
        if(filter.From<new DateOnly(1753,1,1)||filter.To>=DateOnly.MaxValue||filter.From>filter.To)
            throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
        // Any distinct subset of the six listed codes passes, including an empty array.
        if(filter.Types is null||filter.Types.Length>6||filter.Types.Distinct().Count()!=filter.Types.Length||filter.Types.Any(t=>!DocumentTypes.Contains(t)))
            throw new ArgumentException("Satış belge türleri geçersiz.");
    }
    /// <summary>
    /// A zero or negative denominator yields 0 instead of dividing; Margin of sales -200 and cost
    /// 150 gives 25.
    /// </summary>
    public static decimal Ratio(decimal numerator,decimal denominator)=>denominator>0?numerator/denominator*100m:0m;
    /// SatisOrani = (ABS(SatisTutari)-ABS(MaliyetTutari)) / ABS(SatisTutari) * 100.
    public static decimal Margin(decimal sales,decimal cost)=>Ratio(Math.Abs(sales)-Math.Abs(cost),Math.Abs(sales));
}
