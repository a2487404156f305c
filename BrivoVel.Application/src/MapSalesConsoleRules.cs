/*
 * Builds map data for sales: lines are filtered by date, type, category and sector, then grouped
 * per customer and branch into colored points, per province into totals, or for one customer and
 * branch into monthly and per-category detail. Points and Detail both call Validate first, so the
 * ordered From/To dates that Selected and the month loop rely on come from there. Province totals
 * are built from the points that Points returns.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class MapSalesConsoleRules
{
    public static MapSalesFilter Validate(MapSalesFilter f)
    {
        if (f.From.Year < 1753 || f.To.Year < 1753 || f.To.Year > 9998 || f.From.Year > 9998 || f.Category is null || f.Category.Length > 200 || (f.Sectors?.Length ?? 0) > 500) throw new ArgumentException("Harita satış filtresi geçersiz.");
        // After the range checks, a reversed range is swapped rather than rejected, so later code
        // can assume From <= To.
        return f.From > f.To ? f with { From = f.To, To = f.From } : f;
    }
    /// <summary>
    /// Ending at TimeOnly.MaxValue keeps every line on the To date itself inside the range.
    /// </summary>
    public static DateTime End(MapSalesFilter f) => f.To.ToDateTime(TimeOnly.MaxValue);
    /// <summary>
    /// A coordinate of exactly zero on either axis is treated as having no location.
    /// </summary>
    public static bool Located(decimal lat, decimal lng) => lat != 0 && lng != 0 && lat >= -90 && lat <= 90 && lng >= -180 && lng <= 180;
    /// <summary>
    /// The ratio picks a band, for example amount 50 with max 100 gives 0.5 and the third color; a
    /// negative ratio falls to the last color, and a max of zero or below gives gray.
    /// </summary>
    public static string Color(decimal amount, decimal max) => max <= 0 ? "#9e9e9e" : (amount / max) switch { >= 0.8m => "#1b5e20", >= 0.6m => "#66bb6a", >= 0.4m => "#fdd835", >= 0.2m => "#fb8c00", _ => "#e53935" };

    public static string ProvinceKey(string name)
    {
        // Lowercases with Turkish casing, folds Turkish letters to ASCII and drops anything not a
        // letter or digit, so " Afyonkarahisar" and "AFYONKARAHISAR" share one key.
        var turkish = new string(name.Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c').Where(char.IsLetterOrDigit).ToArray());
        // Two spellings are folded onto the name the rest of the keys use.
        return turkish switch { "afyonkarahisar" => "afyon", "icel" => "mersin", _ => turkish };
    }

    /// <summary>
    /// An empty Category, or a null or empty Sectors, means no filtering on that field.
    /// </summary>
    static IEnumerable<MapSalesLine> Selected(MapSalesFilter f, IEnumerable<MapSalesLine> lines) => lines.Where(l =>
        l.Date >= f.From.ToDateTime(TimeOnly.MinValue) && l.Date <= End(f) && (l.Type is 3 or 7 or 8 or 9 or 13 or 18) &&
        (f.Category.Length == 0 || string.Equals(l.CategoryCode, f.Category, StringComparison.OrdinalIgnoreCase)) && (f.Sectors is null || f.Sectors.Length == 0 || f.Sectors.Contains(l.Sector)));

    public static MapSalesPoint[] Points(MapSalesFilter f, IEnumerable<MapSalesLine> lines)
    {
        f = Validate(f);
        // Negative branch ids are clamped to 0 so they group with branch 0; amounts are negated
        // against Direction, and buckets whose net and gross are both zero are dropped.
        var buckets = Selected(f, lines).GroupBy(l => (l.CustomerId, Branch: Math.Max(0, l.BranchId)))
            .Select(g => (First: g.First(), g.Key, Net: g.Sum(l => -l.Net * l.Direction), Gross: g.Sum(l => -l.Gross * l.Direction), Categories: string.Join(", ", g.Where(l => !string.IsNullOrWhiteSpace(l.CategoryCode)).Select(l => l.CategoryName).Distinct(StringComparer.OrdinalIgnoreCase))))
            .Where(g => g.Net != 0 || g.Gross != 0).OrderByDescending(g => g.Gross).ThenBy(g => g.Key.CustomerId).ThenBy(g => g.Key.Branch).ToArray();
        // Only located points set the color scale, and with none the max stays 0.
        var max = buckets.Where(g => Located(g.First.Latitude, g.First.Longitude)).Select(g => g.Net).DefaultIfEmpty(0).Max();
        return buckets.Select(g =>
        {
            var l = g.First; var located = Located(l.Latitude, l.Longitude);
            // For branches the label takes the part after the last " / ", then its first word, cut
            // to 14 characters.
            var nm = (g.Key.Branch > 0 ? l.Name.Split(" / ").Last() : l.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (nm.Length > 14) nm = nm[..14];
            return new MapSalesPoint($"{g.Key.CustomerId}|{g.Key.Branch}", g.Key.CustomerId, g.Key.Branch, l.Code, l.Name, l.City, l.District, g.Categories, l.SectorName, located ? l.Latitude : 0, located ? l.Longitude : 0, located, g.Net, g.Gross, Color(g.Net, Math.Max(0, max)), nm + " · " + g.Net.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")), true);
        }).ToArray();
    }

    public static MapSalesProvince[] Provinces(IEnumerable<MapSalesPoint> points) => points.Where(p => !string.IsNullOrWhiteSpace(p.City)).GroupBy(p => ProvinceKey(p.City))
        .Select(g => new MapSalesProvince(g.Key, g.First().City.Trim(), g.Sum(p => p.Net), g.Sum(p => p.Gross), g.Count())).OrderByDescending(p => p.Gross).ToArray();

    public static MapSalesDetail Detail(MapSalesFilter f, IEnumerable<MapSalesLine> lines, int customer, int branch)
    {
        f = Validate(f);
        // Types 3 and 13 count as returns; their sign is kept while sales are negated, so both
        // come out positive in the usual case.
        var items = Selected(f, lines).Where(l => l.CustomerId == customer && Math.Max(0, l.BranchId) == branch)
            .Select(l => { var ret = l.Type is 3 or 13; return (Name: string.IsNullOrWhiteSpace(l.CategoryCode) ? "Kategorisiz" : l.CategoryName, Return: ret, Net: (l.Net * l.Direction) * (ret ? 1 : -1), Gross: (l.Gross * l.Direction) * (ret ? 1 : -1), Month: new DateOnly(l.Date.Year, l.Date.Month, 1)); })
            .Where(l => l.Net != 0 || l.Gross != 0).ToArray();
        var monthList = new List<MapSalesMonth>();
        var first = new DateOnly(f.From.Year, f.From.Month, 1); var last = new DateOnly(f.To.Year, f.To.Month, 1);
        // Emits one entry per month from first to last, including months with no lines; the loop
        // ends only on month == last, which holds because Validate ordered the dates.
        for (var month = first; ; month = month.AddMonths(1))
        {
            var these = items.Where(l => l.Month == month).ToArray(); var gross = these.Where(l => !l.Return).Sum(l => l.Gross); var ret = these.Where(l => l.Return).Sum(l => l.Gross);
            // Return nets are subtracted from the month's net.
            monthList.Add(new MapSalesMonth(month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR")), these.Sum(l => l.Return ? -l.Net : l.Net), gross, ret, gross - ret));
            if (month == last) break;
        }
        // Share is each category's gross as a percentage of its group total, for example 30 of 120
        // gives 25.00; a zero total gives 0.
        MapSalesShare[] rows(bool returns) { var groups = items.Where(l => l.Return == returns).GroupBy(l => l.Name).Select(g => (Name: g.Key, Net: g.Sum(l => l.Net), Gross: g.Sum(l => l.Gross))).OrderByDescending(g => g.Gross).ToArray(); var total = groups.Sum(l => l.Gross); return [.. groups.Select(l => new MapSalesShare(l.Name, l.Net, l.Gross, total == 0 ? 0 : decimal.Round(l.Gross * 100 / total, 2)))]; }
        var rowsSold = rows(false); var rowsReturned = rows(true); return new MapSalesDetail(rowsSold, rowsReturned, monthList.ToArray(), rowsSold.Sum(x => x.Net) - rowsReturned.Sum(x => x.Net), rowsSold.Sum(x => x.Gross), rowsReturned.Sum(x => x.Gross), rowsSold.Sum(x => x.Gross) - rowsReturned.Sum(x => x.Gross));
    }
}
