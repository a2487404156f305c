/*
 * Reports, for each material, which purchased lots still make up the stock on hand at a report
 * date, and how close each lot is to its expiry. Calculate validates the filter and nets movements
 * up to the end of that day. It then spreads each material's positive balance over its incoming
 * lots that carry an expiry date, newest first, so the oldest lots count as consumed. The rows are
 * sorted and summarised as counts of expired and approaching lots plus the remaining quantity.
 */
namespace BrivoVel.Application;

public sealed record StockExpiryMovement(int Id, int MaterialId, DateTime Date, int Direction, int Type, decimal? MainQuantity, decimal? Quantity, DateTime? Expiry, int DocumentId, int? DispatchId, string Warehouse, string Number, string Unit, string Lot, string Customer);
public sealed record StockExpiryResult(List<Dictionary<string, object?>> Items, int Expired, int Approaching, decimal Remaining);

public static class StockExpiryRules
{
    /// <summary>
    /// Key, display label and value kind for each report column; the keys match those written into
    /// each row.
    /// </summary>
    public static readonly (string Key, string Label, string Kind)[] Columns =
    [
        ("Durum", "Durum", "text"), ("KalanGun", "Kalan Gün", "integer"), ("SktTarihi", "Son Kullanım Tarihi", "date"),
        ("MalzemeKodu", "Malzeme Kodu", "text"), ("MalzemeAdi", "Malzeme Adı", "text"), ("KategoriAdi", "Kategori", "text"),
        ("AmbarKodu", "Ambar", "text"), ("EldekiStok", "Eldeki Stok", "number"), ("KalanMiktar", "Partiden Kalan", "number"),
        ("AlimMiktari", "Alım Miktarı", "number"), ("Birim", "Birim", "text"), ("TedarikciLotNo", "Tedarikçi Lot No", "text"),
        ("AlimTarihi", "Alım Tarihi", "date"), ("BelgeNo", "Belge No", "text"), ("BelgeTuru", "Belge Türü", "text"),
        ("Cari", "Cari", "text"), ("StoktaDurmaGunu", "Stokta Durma Günü", "integer")
    ];

    public static void Validate(StockExpiryFilter f)
    {
        // Any failed check throws; a null Categories passes, and an empty Warehouse later means
        // all warehouses.
        if (f.Date < new DateOnly(1753, 1, 1) || f.Date > new DateOnly(9999, 12, 30) || f.ApproachDays is < 0 or > 3650
            || f.Warehouse is null || f.Warehouse.Length > 100 || f.MaterialCode is null || f.MaterialCode.Length > 100
            || f.MaterialStatus is not ("active" or "inactive" or "all")
            || f.Status is not ("due" or "expired" or "approaching" or "all")
            || f.Categories?.Length > 500 == true || f.Categories?.Any(c => c is null || c.Length > 100) == true)
            throw new ArgumentException("SKT raporu filtreleri geçersiz.");
    }

    public static StockExpiryResult Calculate(StockExpiryFilter f, IEnumerable<StockExpiryMaterial> materials, IEnumerable<StockExpiryMovement> source)
    {
        Validate(f);
        // Movements at any time on the report date count, since the cut-off is 23:59:59 of that
        // day.
        var end = f.Date.ToDateTime(new TimeOnly(23, 59, 59));
        var stock = source.Where(h => h.Date <= end && (f.Warehouse.Length == 0 || h.Warehouse == f.Warehouse)).ToLookup(h => h.MaterialId);
        var rows = new List<Dictionary<string, object?>>();
        foreach (var m in materials)
        {
            var moves = stock[m.Id];
            var main = moves.Sum(h => (h.MainQuantity ?? 0m) * h.Direction);
            if (main <= 0) continue;
            var lots = moves.Where(h => h.Direction == 1 && h.Expiry is not null && h.Type is 1 or 2 or 11 or 12).ToArray();
            // Document ids of dispatch-note lots (types 11 and 12). Invoice lots of type 1 or 2
            // whose DispatchId is in this set are skipped below, so the same goods are not counted
            // twice.
            var dispatches = lots.Where(h => h.Type is 11 or 12).Select(h => (h.DocumentId, h.MaterialId)).ToHashSet();
            var eip = main;
            // Example: a balance of 15 with a newest lot of 10 and a next lot of 8 gives rows of
            // 10 and 5, then the loop stops.
            foreach (var h in lots.Where(h => h.Type is 11 or 12 || h.DispatchId is null or 0 || !dispatches.Contains((h.DispatchId.Value, h.MaterialId))).OrderByDescending(h => h.Date).ThenByDescending(h => h.Id))
            {
                if (eip <= 0) break;
                var lot = h.MainQuantity ?? 0m;
                if (lot <= 0) continue;
                var use = Math.Min(eip, lot); eip -= use;
                var days = DateOnly.FromDateTime(h.Expiry!.Value).DayNumber - f.Date.DayNumber;
                var status = days < 0 ? "Dolmuş" : days <= f.ApproachDays ? "Yaklaşıyor" : "Normal";
                // The status filter runs after the allocation, so lots hidden by it still take
                // their share of the balance.
                if ((f.Status == "due" && status == "Normal") || (f.Status == "expired" && status != "Dolmuş") || (f.Status == "approaching" && status != "Yaklaşıyor")) continue;
                // Miktar scales the lot's Quantity by the allocated share, so 5 of 8 gives 5/8 of
                // it; Birim falls back to the material's unit when blank.
                rows.Add(new() { ["id"] = h.Id, ["BelgeDetayId"] = h.Id, ["MalzemeKodu"] = m.Code, ["MalzemeAdi"] = m.Name, ["KategoriKodu"] = m.Category, ["KategoriAdi"] = m.CategoryName, ["AmbarKodu"] = h.Warehouse, ["EldekiStok"] = Math.Round(main, 3), ["AlimTarihi"] = h.Date, ["BelgeNo"] = h.Number, ["BelgeTuru"] = h.Type switch { 1 => "Alım Faturası", 2 => "Müstahsil Makbuzu", 11 => "Alım İrsaliyesi", 12 => "Konsinye Alım İrsaliyesi", _ => "" }, ["Cari"] = h.Customer, ["TedarikciLotNo"] = h.Lot, ["AlimMiktari"] = Math.Round(lot, 3), ["KalanMiktar"] = Math.Round(use, 3), ["Miktar"] = Math.Round((h.Quantity ?? 0m) * (use / lot), 3), ["Birim"] = String.IsNullOrWhiteSpace(h.Unit) ? m.Unit : h.Unit, ["SktTarihi"] = h.Expiry.Value.Date, ["KalanGun"] = days, ["Durum"] = status, ["StoktaDurmaGunu"] = Math.Max(0, f.Date.DayNumber - DateOnly.FromDateTime(h.Date).DayNumber) });
            }
        }
        // Soonest expiry first, with ties broken by material code under Turkish culture
        // comparison, then by expiry date.
        rows = rows.OrderBy(r => (int)r["KalanGun"]!).ThenBy(r => (string?)r["MalzemeKodu"], StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), false)).ThenBy(r => (DateTime)r["SktTarihi"]!).ToList();
        return new(rows, rows.Count(r => Equals(r["Durum"], "Dolmuş")), rows.Count(r => Equals(r["Durum"], "Yaklaşıyor")), rows.Sum(r => (decimal?)r["KalanMiktar"] ?? 0));
    }
}
