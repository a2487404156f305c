/*
 * Builds a per-group activity profit report from material cards and cost movements. The second
 * Calculate groups the seed materials by Category or Group, as the filter says. For each key it
 * sums period movements by type code and values opening and closing stock through Stock. Stock
 * prices each material's warehouse quantity from its newest cost rows or from a FIFO result. Build
 * turns each set of figures into a dictionary keyed by Fields, and a last row holds type 9 and
 * type 4 amounts that no group row claimed.
 */
namespace BrivoVel.Application;

public static class ActivityProfitRules
{
    /// <summary>
    /// Column keys of every row; Build pairs them by position with its values, so this order must
    /// match that array.
    /// </summary>
    public static readonly string[] Fields = 
    {
        "Grup Kodu","Grup Açıklaması","Açılış Stoğu","Alış","Alış İadesi",
        "Satış","Satış İadesi","Verilen Hizmet","Alınan Hizmet","Dönem Sonu Stok","Kar"
    };
    /// <summary>
    /// Moves a date to 23:59:59 plus 99 ms of the same day, used as an inclusive upper bound.
    /// </summary>
    private static DateTime End(DateTime date)
    {
        var d = date.Date;
        d=d.AddHours(23);
        d=d.AddMinutes(59);
        d=d.AddSeconds(59);
        return d.AddMilliseconds(99);
    }
    /// <summary>
    /// When the next day is January 1, the cut-off moves to the end of that day, so stock taken on
    /// a year's last day also counts the new year's first day.
    /// </summary>
    public static DateTime StockDate(DateTime date)=>End(date.AddDays(1).DayOfYear==1?date.AddDays(1):date);
    public static decimal Stock(IEnumerable<ActivityMaterial> cards,IEnumerable<ActivityMovement> lines,string code,DateTime date,SalesReportFilter f)
    {
        var end=StockDate(date);
        decimal total=0;
        // Only cards of type 0 to 3 count; the key compared is Category when f.Group is 0,
        // otherwise Group.
        foreach(var m in cards.Where(m=>m.Type is >=0 and <=3 && (f.Group==0?m.Category:m.Group)==code))
        {
            // costs keeps every warehouse for the FIFO path, while selected keeps only filtered
            // warehouses, newest first, so a null Warehouses list gives zero quantity.
            var costs=lines.Where(r=>r.MaterialId==m.Id && r.Cost.Date<=end)
                .Select(r=>r.Cost)
                .ToArray();
            var selected=costs
                .Where(r=>(f.Warehouses??[]).Contains(r.Warehouse))
                .OrderByDescending(r=>r.Date).ThenByDescending(r=>r.Id)
                .ToArray();
            // Each Quantity is multiplied by Direction, and a missing quantity counts as 0.
            var quantity=selected.Sum(r=>(r.Quantity??0)*r.Direction);
            decimal unit;
            if(f.CostMethod==0)
            {
                // Tries the newest row of type 1, then 26, then 90, then any row with Direction 1,
                // stopping at the first non-zero unit.
                unit=Row(1,selected);
                if(unit==0)
                    unit=Row(26,selected);
                if(unit==0)
                    unit=Row(90,selected);
                if(unit==0)
                    unit=Row(null,selected);
            }
            else
            {
                // FIFO covers all warehouses unless the filter lists exactly one; a non-positive
                // result falls back to the newest type 1 or 26 row.
                unit=MaterialMovementCalculations
                       .Calculate(costs,end,f.Warehouses?.Length==1?f.Warehouses[0]:null).Fifo;
                if(unit<=0)
                {
                    unit=Row(1,selected);
                    if(unit==0)
                        unit=Row(26,selected);
                }
            }
            // Example: quantity 10 and a newest type 1 row with Net 250 over Quantity 5 give unit
            // 50, adding 500.
            total+=quantity*unit;
            
            // Net over Quantity, dividing by 1 when the quantity is zero or null; no matching row
            // gives 0.
            static decimal Row(int? type,MaterialCostMovement[] selected)
                {var r=selected.FirstOrDefault(r=>type is null?r.Direction==1:r.Type==type.Value);return r is null?0:(r.Net??0)/(r.Quantity==0?1:r.Quantity??1);}
        }
        return total;
    }
    /// <summary>
    /// Seeds exclude types 4 to 6; the group range always applies, while the other ranges are
    /// skipped when either bound is an empty string.
    /// </summary>
    public static List<Dictionary<string, object?>> Calculate(
            SalesReportFilter f, ActivityMaterial[] materials,
            ActivityMovement[] movements, IReadOnlyDictionary<string,string> names)
            =>Calculate(f,materials,movements,names,
                materials.Where(m=>m.Type is not (>=4 and<=6)
                                  && InRange(m.Group,f.GroupFrom,f.GroupTo,unconditional: true)
                                  && InRange(m.Category,f.CategoryFrom,f.CategoryTo)
                                  && InRange(m.Subcategory,f.SubcategoryFrom,f.SubcategoryTo)
                                  && InRange(m.Code,f.MaterialFrom,f.MaterialTo)).ToArray());
    
    public static List<Dictionary<string, object?>> Calculate(
        SalesReportFilter f, ActivityMaterial[] materials,
        ActivityMovement[] movements, IReadOnlyDictionary<string,string> names,
        ActivityMaterial[] seeds)
    {
        // ToDictionary throws if two materials share an Id.
        var byId = materials.ToDictionary(m=>m.Id);
        // Keeps movements from the start of From to the end of To with Direction -1 or 1.
        var period=movements.Where(r=>r.Cost.Date>=f.From.Date
            && r.Cost.Date<=End(f.To)
            && r.Cost.Direction is (-1 or 1)).ToArray();
        var rows = new List<Dictionary<string,object?>>();
        decimal incomeTotal=0;
        decimal expenseTotal=0;
        foreach (var group in seeds
            .Select(m=>f.Group==0?m.Category:m.Group)
            .Distinct().OrderBy(s=>s,StringComparer.Ordinal))
        {
            // A null key matches no movements but still yields a row with empty code and name.
            var lines = period.Where(r=>{
                    ActivityMaterial? m;
                    return group is not null && byId.TryGetValue(r.MaterialId,out m)&&
                        (f.Group==0?m.Category:m.Group)==group;}).ToArray();
            // Opening stock is valued at the day before From, closing stock at To.
            var open = Stock(materials, movements, group ?? "",
                             f.From.Date.AddDays(-1), f);
            var close = Stock(materials, movements, group ?? "",
                              f.To, f);
            var purchase = Total([1,11]);
            var purchaseReturn = Total([6,16]);
            var sales = Total([8,7,18]);
            var salesReturn = Total([3,13]);
            var income = Total([9]);
            var expense= Total([4]);
            incomeTotal+=income;
            expenseTotal+=expense;
            rows.Add(Build(
                group??"",
                group is null?"":names.GetValueOrDefault(group)??"",
                open,purchase,purchaseReturn,sales,salesReturn,income,expense,close
            ));
            decimal Total(int[] types) => lines.Where(r=>types.Contains(r.Cost.Type))
                                    .Sum(r=>r.Cost.Net??0);
        }
        // Period type 9 and 4 amounts not assigned to any group row, including those whose
        // material is missing from materials.
        rows.Add(Build("","Diğer Hizmet Gelir Ve Giderleri",0,0,0,0,0,
            period.Where(r=>r.Cost.Type==9).Sum(r=>r.Cost.Net??0)-incomeTotal,
            period.Where(r=>r.Cost.Type==4).Sum(r=>r.Cost.Net??0)-expenseTotal
            ,0));
        return rows;
    }
    private static Dictionary<string,object?> Build(string code,string name,
        decimal open,decimal purchase,decimal purchaseReturn,decimal sales,
        decimal salesReturn,decimal income,decimal expense,decimal close)
    {
        // Example: open 100, purchase 50, sales 80, close 90 and no other amounts give profit 90 +
        // 80 - 50 - 100 = 20.
        object?[]values=[code,name,open,purchase,purchaseReturn,sales,salesReturn,
            income,expense,close,close+sales-salesReturn-purchase+purchaseReturn
            -open+income-expense];
        return Fields.Select((field,i)=>(field,i)).ToDictionary(p=>p.field,p=>values[p.i]);
    }
    /// <summary>
    /// Unless unconditional, an empty from or to accepts any value, even null; otherwise value must
    /// be non-null and lie ordinally between from and to inclusive.
    /// </summary>
    internal static bool InRange(string? value,string? from,string? to,bool unconditional=false) =>
        (!unconditional && (from==""||to=="")) ||
        (value!=null &&
        string.Compare(value,from,StringComparison.Ordinal)>=0 &&
        string.Compare(value,to,StringComparison.Ordinal)<=0);
}
