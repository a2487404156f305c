/*
 * Turns raw sales lines and open orders into a sales console result. Calculate first runs
 * Validate, then keeps lines by type and flags and splits them by consignment and sale type. It
 * signs each line by direction and sums the lines into a summary. It also builds rankings through
 * Group, which uses Key, Sign and Pending for each dimension.
 */
namespace BrivoVel.Application;

public static class SalesConsoleRules
{
    /// <summary>
    /// Throws ArgumentException in any of these cases: a start year before 1753, a start after the
    /// end, an end at DateOnly.MaxValue, or a sale type or currency outside the listed literals,
    /// which are matched case-sensitively.
    /// </summary>
    public static void Validate(SalesConsoleFilter f)
    {
        if (f.From.Year < 1753 || f.From > f.To || f.To == DateOnly.MaxValue ||
            f.SaleType is not ("materials" or "services" or "all") ||
            f.Currency is not ("USD" or "EUR" or "GBP"))
            throw new ArgumentException("Satış konsolu filtreleri geçersiz.");
    }

    /// <summary>
    /// A line counts only if its type is one of six codes, its direction is non-zero, it has a
    /// material and it is not hidden.
    /// </summary>
    public static bool Included(SalesConsoleLine l) => l.Type is 8 or 3 or 7 or 9 or 18 or 13 &&
        l.Direction != 0 && l.HasMaterial && !l.Hidden;

    /// <summary>
    /// Normally flips the direction, so direction 1 gives -1. Only when legacyTop is set and the
    /// type is 9 is the direction kept, so type 9 with direction 1 gives 1.
    /// </summary>
    public static int Sign(int type, int direction, bool legacyTop = false) =>
        legacyTop && type == 9 ? direction : -direction;

    /// <summary>
    /// Uses the precomputed amount when present. Otherwise it takes the unfulfilled share of Net:
    /// Net 100, Quantity 4 and Fulfilled 1 give 100 - 25 = 75. It gives 0 when quantity is missing
    /// or not positive, fulfilment is null, or nothing is left to fulfil.
    /// </summary>
    public static decimal Pending(SalesConsoleOrder o) => o.CalculatedPending ??
        ((o.Quantity is > 0 && o.Fulfilled is not null && o.Quantity > o.Fulfilled) ? o.Net - o.Net / o.Quantity.Value * o.Fulfilled.Value : 0m);

    /// <summary>
    /// Missing values collapse into one "&lt;null&gt;" group, and an unknown dimension throws.
    /// </summary>
    public static string Key(SalesConsoleLine l, string dimension) => dimension switch
    {
        "groups" => l.Category ?? "<null>",
        "salespeople" => l.Salesperson?.ToString() ?? "<null>",
        "regions" => l.Region ?? "<null>",
        "sectors" => l.Sector.ToString(),
        "materials" => l.Material?.ToString() ?? "<null>",
        "customers" => l.Customer?.ToString() ?? "<null>",
        _ => throw new ArgumentException("Detay türü geçersiz.")
    };

    static string Name(SalesConsoleLine l, string d, IReadOnlyDictionary<int, string> sectors) => d switch
    {
        "groups" => l.CategoryName,
        "salespeople" => l.SalespersonName,
        "regions" => l.RegionName,
        "sectors" => sectors.GetValueOrDefault(l.Sector, "Tanımsız"),
        "materials" => l.MaterialName,
        "customers" => l.CustomerName,
        _ => ""
    };

    /// <summary>
    /// Rows are ordered by signed net descending, then by key in ordinal order. Materials and
    /// customers are cut to the top 100 unless detail is set.
    /// </summary>
    public static SalesConsoleRow[] Group(IEnumerable<SalesConsoleLine> source, string dimension,
        IReadOnlyList<SalesConsoleOrder> orders, IReadOnlyDictionary<int, string> sectors, bool detail = false)
    {
        bool top = dimension is "materials" or "customers";
        return source.GroupBy(l => Key(l, dimension)).Select(g =>
        {
            var first = g.First();
            // Pending order amounts are matched on the group's first line. A null region matches
            // orders with a null or empty region, and sectors, materials and customers report 0.
            decimal pending = dimension switch
            {
                "groups" => orders.Where(o => first.Category is not null && o.Category == first.Category).Sum(Pending),
                "salespeople" => orders.Where(o => first.Salesperson is not null && o.HeaderSalesperson == first.Salesperson).Sum(Pending),
                "regions" => orders.Where(o => (o.HeaderRegion ?? "") == (first.Region ?? "")).Sum(Pending),
                _ => 0m
            };
            // In material and customer rankings, and in detail mode, type 9 lines keep their
            // direction instead of being flipped.
            var net = g.Sum(l => l.Net * Sign(l.Type, l.Direction, top || detail));
            var gross = g.Sum(l => l.Gross * Sign(l.Type, l.Direction, top || detail));
            return new SalesConsoleRow(g.Key, Name(first, dimension, sectors), net, gross, pending,
                g.Where(l => l.Customer is not null).Select(l => l.Customer).Distinct().Count(),
                g.Where(l => l.Material is not null).Select(l => l.Material).Distinct().Count(),
                g.Sum(l => l.ReportingNet),
                dimension switch { "materials" => first.MaterialCode, "customers" => first.CustomerCode, "salespeople" => first.SalespersonCode, "groups" => first.Category ?? "", _ => first.Region ?? "" });
        }).OrderByDescending(r => r.Net).ThenBy(r => r.Key, StringComparer.Ordinal)
          .Take(top && !detail ? 100 : int.MaxValue).ToArray();
    }

    public static SalesConsoleResult Calculate(SalesConsoleFilter filter, IReadOnlyList<SalesConsoleLine> lines,
        IReadOnlyList<SalesConsoleOrder> orders, IReadOnlyDictionary<int, string> sectors)
    {
        Validate(filter);
        var included = lines.Where(Included).ToArray();
        // Consignment lines are taken before the exclusion flag applies, so their totals and
        // detail ranking appear even when they are left out of everything else.
        var assigned = included.Where(l => l.ConsignmentShipment > 0).ToArray();
        var scoped = included.Where(l => !filter.ExcludeConsignmentShipments || l.ConsignmentShipment <= 0).ToArray();
        var materials = scoped.Where(l => l.Type != 9).ToArray();
        var services = scoped.Where(l => l.Type == 9).ToArray();
        decimal mNet = SignedSum(materials, l => l.Net), sNet = SignedSum(services, l => l.Net);
        // For "materials", type 9 lines are dropped; for "services", only type 9 lines remain.
        var filtered = scoped.Where(l => filter.SaleType == "all" || (filter.SaleType == "services") == (l.Type == 9)).ToArray();
        var summary = new SalesConsoleSummary(mNet, SignedSum(materials, l => l.Gross), sNet, mNet + sNet,
            filtered.Where(l => l.Customer is not null).Select(l => l.Customer).Distinct().Count(),
            filtered.Where(l => l.Material is not null).Select(l => l.Material).Distinct().Count(),
            materials.Sum(l => l.ReportingNet), services.Sum(l => l.ReportingNet),
            SignedSum(assigned, l => l.Net), SignedSum(assigned, l => l.Gross),
            SignedSum(filtered, l => l.Net), SignedSum(filtered, l => l.Gross)); // final filtreli kalem kapsamı
        return new SalesConsoleResult(
            Group(filtered, "groups", orders, sectors),
            Group(filtered, "salespeople", orders, sectors),
            Group(filtered.Where(l => l.HasCustomer), "regions", orders, sectors),
            Group(filtered.Where(l => l.HasCustomer), "sectors", orders, sectors),
            Group(filtered.Where(l => l.HasCustomer), "materials", orders, sectors),
            Group(filtered.Where(l => l.HasCustomer), "customers", orders, sectors),
            summary,
            Group(assigned, "materials", [], sectors, true));
    }

    /// <summary>
    /// Never passes legacyTop, so type 9 lines are flipped here like every other line.
    /// </summary>
    internal static decimal SignedSum(IEnumerable<SalesConsoleLine> rows, Func<SalesConsoleLine, decimal> field) =>
        rows.Sum(l => field(l) * Sign(l.Type, l.Direction));
}
