
/*
 * Builds one stock status report row for a material card from its cost movements, open
 * reservations and exchange rates. Calculate validates the filter, keeps movements up to the end
 * of the report date, and narrows them to the selected warehouses and visibility. From these it
 * derives the stock quantity, a unit cost chosen by the cost method, reserved and consignment
 * quantities, and the amounts. The result is keyed by the Fields names, so Fields and the value
 * array in Calculate must keep the same order.
 */
namespace BrivoVel.Application;

public sealed record StockStatusMovement(MaterialCostMovement Cost, bool? Hidden, bool Consignment = false, bool? DeductConsignment = null, int ConsignmentDispatchId = 0);
public sealed record StockStatusReservation(decimal? Quantity, decimal? Fulfilled);
public sealed record StockStatusRates(decimal Usd, decimal Eur);
public static class StockStatusRules
{
    public static readonly string[] Fields = { "Malzeme Kodu", "Malzeme Adi", "Kategori Kodu", "Kategori Adı", "Alt Kategori Kodu", "Alt Kategori Adı", "Stok Miktarı", "Brm", "Stok Brm Maliyet", "Stok Toplam Maliyet (Net)", "Stok Toplam Maliyet (Net) Usd", "Stok Toplam Maliyet (Net) Eur", "Rezerve Miktarı", "Rezerve Sonu Miktar", "Emanet Miktar", "Barkod", "Grup Kodu", "Türü", "Kdv Oranı", "Stok Miktarı Brm2", "Brm2", "Stok Miktarı Brm3", "Brm3", "Tanımlı Satış Fiyatı", "Tanımlı Alış Fiyatı", "Stok Kdv Tutar", "Stok Tutar Kdvli", "Emanet Sonrasi Miktar", "Stok Tutar Emanet Düşülmüş", "Stok Net Kg", "Stok Brüt Kg", "OzelKod1", "OzelKod2", "OzelKod3", "OzelKod4", "OzelKod5" };
    /// <summary>
    /// Picks numeric columns by their position in Fields, so reordering Fields changes which names
    /// land in this set.
    /// </summary>
    public static readonly HashSet<string> Numeric = Fields.Where((_, i) => new[] { 6, 8, 9, 10, 11, 12, 13, 14, 18, 19, 21, 23, 24, 25, 26, 27, 28, 29, 30 }.Contains(i)).ToHashSet();
    public static readonly HashSet<string> Monetary = new(new[] { "Stok Brm Maliyet", "Stok Toplam Maliyet (Net)", "Stok Toplam Maliyet (Net) Usd", "Stok Toplam Maliyet (Net) Eur", "Tanımlı Satış Fiyatı", "Tanımlı Alış Fiyatı", "Stok Kdv Tutar", "Stok Tutar Kdvli", "Stok Tutar Emanet Düşülmüş" });
    public static void Validate(StockStatusFilter f)
    {
        // Rejects From years before 1753, a From later than To, a To of DateOnly.MaxValue, cost
        // methods outside 0 to 5, and unknown status or visibility words.
        if (f.From.Year < 1753 || f.From > f.To || f.To == DateOnly.MaxValue || f.CostMethod is < 0 or > 5 || f.Status is not ("active" or "inactive" or "all") || f.Visibility is not ("all" or "normal" or "hidden")) throw new ArgumentException("Stok raporu tarih, maliyet veya durum filtresi geçersiz.");
        // Each list may hold at most 500 entries, and each entry must be non-null, at most 100
        // characters and free of control characters.
        if (f.Warehouses is null || f.Categories is null || f.Warehouses.Length > 500 || f.Categories.Length > 500 || f.Warehouses.Concat(f.Categories).Any(v => v is null || v.Length > 100 || v.Any(char.IsControl))) throw new ArgumentException("Ambar/kategori filtresi geçersiz veya 500 seçim sınırını aşıyor.");
    }
    /// <summary>
    /// With "hidden", rows whose flag is null count as hidden only when actual is true, so such a
    /// row then shows under both "normal" and "hidden".
    /// </summary>
    public static bool Visible(bool? hidden, string selection, bool actual) => selection switch { "normal" => hidden != true, "hidden" => hidden == true || actual && hidden == null, _ => true };
    /// <summary>
    /// Sums the unfulfilled part and never lets a row go below zero: quantity 10 with 4 fulfilled
    /// adds 6, and 10 with 15 fulfilled adds 0.
    /// </summary>
    public static decimal Reservation(IEnumerable<StockStatusReservation> rows) => rows.Sum(r => r.Quantity is { } q && r.Fulfilled is { } f ? q - Math.Min(q, f) : 0);
    public static Dictionary<string, object?> Calculate(StockStatusFilter f, IReadOnlyDictionary<string, object?> card, IEnumerable<StockStatusMovement> source, IEnumerable<StockStatusReservation> reservations, StockStatusRates rates, bool actual, decimal? sale, decimal? purchase)
    {
        Validate(f);
        // Keeps every warehouse and visibility here because the FIFO step below works from this
        // wider set.
        var all = source.Where(r => r.Cost.Date <= ReportPrintRules.End(f.To)).ToArray();
        // Ordering by date, then id, makes "last" in Last mean the latest movement, with ties
        // broken by id.
        var rows = all.Where(r => f.Warehouses.Contains(r.Cost.Warehouse) && Visible(r.Hidden, f.Visibility, actual)).Select(r => r.Cost).OrderBy(r => r.Date).ThenBy(r => r.Id).ToArray();
        // A zero quantity divides by 1, so a movement costing 120 for quantity 0 gives a unit cost
        // of 120.
        decimal Last(int type) { var r = rows.LastOrDefault(r => r.Type == type); return r is null || r.Quantity is null ? 0 : MaterialMovementCalculations.Cost(r) / (r.Quantity == 0 ? 1 : r.Quantity.Value); }
        // Falls back from type 1 to 26 to 90 whenever the previous type yields 0.
        decimal avg = Last(1); if (avg == 0) avg = Last(26); if (avg == 0) avg = Last(90);
        decimal fifo = 0;
        // Runs only for methods 2 and 5, up to 23:59:59 on To, and passes a warehouse only when
        // exactly one is selected.
        if (f.CostMethod is 2 or 5) fifo = MaterialMovementCalculations.Calculate(all.Select(r => r.Cost), f.To.ToDateTime(new(23, 59, 59)), f.Warehouses.Length == 1 ? f.Warehouses[0] : null).Fifo;
        var inbound = rows.Where(r => r.Direction == 1).ToArray();
        // Counts a zero quantity as 1 and a null one as 0.
        var received = inbound.Sum(r => r.Quantity == 0 ? 1 : r.Quantity ?? 0);
        // Method 1 is a weighted average: inbound costs 100 for 10 units and 60 for 5 give 160 /
        // 15 ≈ 10.67.
        var unit = f.CostMethod switch { 0 => avg, 1 => received == 0 ? 0 : inbound.Sum(MaterialMovementCalculations.Cost) / received, 2 => fifo, 3 => sale ?? 0, 4 => purchase ?? 0, 5 => fifo > 0 ? fifo : Last(1) != 0 ? Last(1) : Last(26), _ => throw new ArgumentException("Maliyet yöntemi geçersiz.") };
        var stock = rows.Sum(r => (r.Quantity ?? 0) * r.Direction);
        var reservedRows = reservations.Where(r => r.Quantity is not null && r.Fulfilled is not null).ToArray();
        // Stays null when no reservation has both values, so the column shows empty rather than 0.
        decimal? reserved = reservedRows.Length > 0 ? Reservation(reservedRows) : null;
        var reserve = reserved ?? 0;
        var dispatches = all.Where(r => f.Warehouses.Contains(r.Cost.Warehouse) && Visible(r.Hidden, f.Visibility, actual)).ToArray();
        // Only consignment movements with DeductConsignment explicitly false count; null does not.
        var consignment = dispatches.Where(r => r.Consignment && r.DeductConsignment == false && r.Cost.Type is 6 or 7 or 8).Where(r => r.Cost.Quantity is not null).ToArray();
        var returned = dispatches?.Where(r => r.ConsignmentDispatchId > 0 && r.Cost.Type is 16 or 18).ToArray();
        // Sent minus returned, e.g. 10 sent and 3 returned leaves 7, and null when nothing was
        // sent even if returns exist.
        decimal? required = consignment.Length > 0 ? consignment.Sum(r => r.Cost.Quantity ?? 0) - (returned?.Sum(r => r.Cost.Quantity ?? 0) ?? 0) : null;
        var emanet = required ?? 0;
        var amount = stock * unit;
        // The rate is a percentage: an amount of 200 at rate 18 gives 36.
        var vat = amount / 100 * card.Number("Kdv");
        // Rates of zero or below give 0 instead of dividing, and Turu must be 0 to 3 to index the
        // type names.
        var vals = new object?[] { card.Get("Kodu"), card.Get("Adi"), card.Get("Kategorikodu"), card.Get("KategoriAdi"), card.Get("AltKategorikodu"), card.Get("AltKategoriAdi"), stock, card.Get("Brm1"), unit, amount, rates.Usd <= 0 ? 0 : amount / rates.Usd, rates.Eur <= 0 ? 0 : amount / rates.Eur, reserved, stock - reserve, required, card.Get("Barkod"), card.Get("GrupKodu"), new[] { "Ticari Malzeme", "Hammadde", "Yarı Mamül", "Mamül" }[(int)card.Number("Turu")], card.Get("Kdv"), card.Converted("Brm2Carpan", stock), card.Get("Brm2"), card.Converted("Brm3Carpan", stock), card.Get("Brm3"), sale, purchase, vat, amount + vat, stock - emanet, (stock - emanet) * unit, stock * card.Number("Brm1NetKg"), stock * card.Number("Brm1BrutKg"), card.Get("Ozelkod1"), card.Get("Ozelkod2"), card.Get("Ozelkod3"), card.Get("Ozelkod4"), card.Get("Ozelkod5") };
        var result = new Dictionary<string, object?> { ["id"] = card.Get("MalzemeId") };
        for (var i = 0; i < Fields.Length; i++) result[Fields[i]] = vals[i];
        return result;
    }
    /// <summary>
    /// Missing or null keys read as 0, and a zero unit factor leaves the quantity unchanged;
    /// otherwise 24 with factor 12 gives 2.
    /// </summary>
    static decimal Converted(this IReadOnlyDictionary<string, object?> c, string k, decimal quantity) => Val(c, k) is var d && d != 0 ? quantity / d : quantity; static object? Get(this IReadOnlyDictionary<string, object?> c, string k) => c.GetValueOrDefault(k); static decimal Number(this IReadOnlyDictionary<string, object?> c, string k) => Val(c, k); static decimal Val(IReadOnlyDictionary<string, object?> c, string k) => c.TryGetValue(k, out object? v) && v is not null ? Convert.ToDecimal(v) : 0;
}
