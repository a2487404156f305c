/*
 * Builds one stock-aging report row for a material. It totals filtered movements into a closing
 * balance and derives average monthly outflow over the period. From these it estimates days of
 * cover and an exhaustion date, then prices the stock and its carrying cost. The row is keyed by
 * Fields plus "id", and Numeric, Monetary and Dates classify those column names.
 */
namespace BrivoVel.Application;

public static class StockAgingRules
{
    public static readonly string[] Fields = ["Stok Kodu", "Stok Adı", "Kategori Adı", "Alt Kategori Adı", "Grup Adı", "Stok Miktarı", "Brm", "Stok Günü", "Ortalama Stok Bitiş Tarihi", "Stok Tutarı (KDV'siz)", "Stok Tutarı (KDV Dahil)", "Stok Valor Tutarı", "Durum", "Son Satış Tarihi", "Son Alım Tarihi", "Son Sarf Tarihi", "Ortalama Aylık Toplam Satış ve Sarf Miktarı"];
    /// <summary>
    /// These sets pick Fields by position, so reordering Fields changes which columns count as
    /// numeric, monetary or dates.
    /// </summary>
    public static readonly HashSet<string> Numeric = [Fields[5], Fields[7], Fields[9], Fields[10], Fields[11], Fields[16]];
    public static readonly HashSet<string> Monetary = [Fields[9], Fields[10], Fields[11]];
    public static readonly HashSet<string> Dates = [Fields[8], Fields[13], Fields[14], Fields[15]];
    public static DateTime End(DateOnly day) => day.ToDateTime(new TimeOnly(23, 59, 59, 99));
    public static string Status(decimal quantity, decimal days)
    {
        if (quantity <= 0) return "Stok yok";
        if (days < 10) return "Stok çok az, kritik seviyede (10 günden az sürede tükenir)";
        if (days < 30) return "Stok az, yaklaşık 1 aydan az sürede tükenir";
        if (days < 90) return "Normal stok, en fazla 3 ayda tükenir";
        if (days < 365) return "Stok yeterli, yaklaşık 3-12 ayda tükenir";
        return days < 1095 ? "Stok fazla, yaklaşık 1-3 yılda tükenir" : "Stok çok fazla, valor tutarı 3 yıl olarak hesaplandı";
    }
    public static Dictionary<string, object?> Calculate(StockStatusFilter f, IReadOnlyDictionary<string, object?> card, IEnumerable<StockStatusMovement> source, bool actual, decimal monthlyInterest)
    {
        StockStatusRules.Validate(f);
        var end = End(f.To);
        var start = f.From.ToDateTime(TimeOnly.MinValue);

        // rows covers every warehouse and visibility up to the end instant and feeds the unit cost
        // below. cost narrows to the chosen warehouses and visible movements, and its signed sum
        // is the closing quantity.
        var rows = source.Where(r => r.Cost.Date <= end).ToArray();
        var cost = rows.Where(r => f.Warehouses.Contains(r.Cost.Warehouse) && StockStatusRules.Visible(r.Hidden, f.Visibility, actual)).Select(r => r.Cost).ToArray();
        var quantity = cost.Sum(r => r.Quantity.GetValueOrDefault() * r.Direction);
        // Both ends are inclusive and a month is fixed at 30 days: 1 to 30 January gives dayCount
        // 30 and months 1.
        var dayCount = Math.Max(0m, (decimal)(f.To.DayNumber - f.From.DayNumber) + 1);
        var months = dayCount / 30m;

        var period = cost.Where(r => r.Date >= start).ToArray();

        DateTime? Last(Func<MaterialCostMovement, bool> match) => period.Where(match).Select(r => (DateTime?)r.Date).Max();

        // Sales and returns add unsigned quantities. With months 1, sales 60 and returns 0 give
        // averageMonthly 60, and a stock of 30 then gives days 30*30/60 = 15.
        var sales = period.Where(r => r.Direction != 0 && r.Type is 7 or 8 or 18 or 25).Sum(r => r.Quantity.GetValueOrDefault());
        var returns = period.Where(r => r.Direction != 0 && r.Type is 3 or 13).Sum(r => r.Quantity.GetValueOrDefault());
        var averageMonthly = months > 0 ? (sales - returns) / months : 0m;

        var negativeAverage = sales - returns < 0;
        var calculable = quantity > 0 && averageMonthly > 0;
        var days = calculable ? quantity * 30m / averageMonthly : 0m;
        // Zero or negative stock is exhausted on the end date; otherwise the date is end plus
        // days, clamped to the fixed upper limit.
        var exhaustionDate = quantity <= 0 ? (DateTime?)end.Date :
            negativeAverage ? null :
            !calculable ? null :
            end.Date.AddDays(Math.Min((double)days, Math.Max(0, (new DateTime(2100, 12, 31) - end.Date).TotalDays)));
        var status = quantity <= 0 ? "Stok yok" :
            negativeAverage ? "İadeler satış ve sarftan fazla, tükenme tarihi hesaplanamadı" :
            !calculable ? "Seçilen aralıkta satış ve sarf yok" : Status(quantity, days);

        // alt is the Fifo value computed from rows up to end, scoped to a warehouse only when
        // exactly one is selected.
        var alt = MaterialMovementCalculations.Calculate(rows.Select(r => r.Cost), end, f.Warehouses.Length == 1 ? f.Warehouses[0] : null).Fifo;
        var subtotal = quantity * alt; var vat = Convert.ToDecimal(card.GetValueOrDefault("Kdv") ?? 0);
        // values must follow Fields' order because the loop pairs them by index. Carrying cost
        // caps days at 1095: subtotal 1000, monthlyInterest 2 and days 90 give 60.
        var values = new object?[] { card.GetValueOrDefault("Kodu") ?? "", card.GetValueOrDefault("Adi") ?? "", card.GetValueOrDefault("KategoriAdi") ?? "", card.GetValueOrDefault("AltKategoriAdi") ?? "", card.GetValueOrDefault("GrupAdi") ?? "", quantity, card.GetValueOrDefault("Brm1") ?? "", days, exhaustionDate, subtotal, subtotal + subtotal * vat / 100m, subtotal * (monthlyInterest / 100m) * (Math.Min(days, 1095m) / 30m), status, Last(r => r.Direction != 0 && r.Type is 7 or 8 or 18), Last(r => r.Type == 1), Last(r => r.Direction != 0 && r.Type == 25), averageMonthly };
        var row = new Dictionary<string, object?> { ["id"] = card.GetValueOrDefault("MalzemeId") };
        for (var i = 0; i < Fields.Length; i++) row[Fields[i]] = values[i];
        return row;
    }
}
