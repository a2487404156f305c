/*
 * Turns material stock rows into a flat list in which each material row is followed by one row per
 * serial number in stock. Label picks the display text for a serial. Expand groups serials by
 * material, sorts them by that label, and copies the material row into child rows with per-unit
 * values. When prices are hidden, the StockStatusRules.Monetary columns are then stripped from
 * every row.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record StockSerial(int Id, int MaterialId, string SerialNo, string SerialNo2, string Code, decimal Balance);

public static class StockSerialRules
{
    public static readonly string[] Fields = [.. StockStatusRules.Fields, "Satır Tipi", "Seri No"];
    public static readonly string[] RowFields = ["Malzeme Kodu", "Malzeme Adi", "Brm", "Seri No"];
    public static readonly string[] DataFields = ["Stok Miktarı", "Stok Brm Maliyet", "Stok Toplam Maliyet (Net)", "Stok Toplam Maliyet (Net) Usd", "Stok Toplam Maliyet (Net) Eur", "Rezerve Miktarı", "Rezerve Sonu Miktar", "Emanet Miktar"];
    const string MaterialType = "Malzeme", SerialType = "Seri";

    /// <summary>
    /// Takes the first of SerialNo, SerialNo2 and Code that is not blank and trims it, so " ", "
    /// AB1 " gives "AB1"; if all three are blank, the Id in invariant culture is used.
    /// </summary>
    public static string Label(StockSerial serial)
    {
        return new[] { serial.SerialNo, serial.SerialNo2, serial.Code }
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
            ?.Trim()
            ?? serial.Id.ToString(CultureInfo.InvariantCulture);
    }

    public static List<Dictionary<string, object>> Expand(IEnumerable<Dictionary<string, object>> materials, IEnumerable<StockSerial> serials, StockStatusRates rates, bool hidePrices)
    {
        // Only serials with a positive balance appear. They are ordered by label with a
        // case-sensitive Turkish comparer, then by Id, so equal labels keep a fixed order.
        var grouped = serials.Where(s => s.Balance > 0m).GroupBy(s => s.MaterialId)
            .ToDictionary(g => g.Key, g => g.OrderBy(Label, StringComparer.Create(new CultureInfo("tr-TR"), false)).ThenBy(s => s.Id).ToArray());
        var rows = new List<Dictionary<string, object>>();

        foreach (var material in materials)
        {
            var parent = new Dictionary<string, object>(material)
            {
                ["MaterialId"] = Convert.ToInt32(material["id"]),
                ["Satır Tipi"] = MaterialType,
                ["Seri No"] = ""
            };
            rows.Add(parent);

            var materialId = Convert.ToInt32(material["id"]);
            if (!grouped.TryGetValue(materialId, out var items)) continue;

            // Each serial row stands for one unit, so its totals equal the material's unit cost.
            // With a cost of 300 and a Usd rate of 30, the Usd column is 10; a non-positive rate
            // gives 0.
            var unitCost = Convert.ToDecimal(material.GetValueOrDefault("Stok Brm Maliyet") ?? 0m);
            foreach (var serial in items)
            {
                var serialNo = Label(serial);
                var child = new Dictionary<string, object>(material)
                {
                    ["MaterialId"] = materialId,
                    ["id"] = $"serial-{serial.Id}",
                    ["Satır Tipi"] = SerialType,
                    ["Seri No"] = serialNo,
                    ["Malzeme Kodu"] = "",
                    ["Malzeme Adi"] = $"  {serialNo}",
                    ["Stok Miktarı"] = 1m,
                    ["Stok Toplam Maliyet (Net)"] = unitCost,
                    ["Stok Toplam Maliyet (Net) Usd"] = rates.Usd <= 0 ? 0m : unitCost / rates.Usd,
                    ["Stok Toplam Maliyet (Net) Eur"] = rates.Eur <= 0 ? 0m : unitCost / rates.Eur,
                    ["Stok Kdv Tutar"] = 0m,
                    ["Stok Tutar Kdvli"] = unitCost,
                    ["Rezerve Miktarı"] = 0m,
                    ["Rezerve Sonu Miktar"] = 0m,
                    ["Emanet Miktar"] = 0m,
                    ["Emanet Sonrasi Miktar"] = 1m,
                    ["Stok Tutar Emanet Düşülmüş"] = unitCost
                };
                rows.Add(child);
            }
        }

        if (!hidePrices)
            return rows;

        foreach (var row in rows)
            foreach (var f in StockStatusRules.Monetary)
                row.Remove(f);

        return rows;
    }
}
