/*
 * Computes a work order's material lines and its cost, labor, weight and volume totals from recipe
 * amounts, and declares the header, line and quality field lists. Calculate copies the source into
 * an array once, so each calculated line keeps the same index as its amount when weights and
 * volume are summed.
 */
namespace BrivoVel.Application;

public sealed record WorkOrderCalculatedLine(decimal Quantity, decimal MainQuantity, decimal WasteQuantity, decimal Amount);

public sealed record WorkOrderTotals(WorkOrderCalculatedLine[] Lines, decimal MainQuantity, decimal MaterialAmount,
    decimal LaborAmount, decimal Total, decimal UnitCost, decimal GrossWeight, decimal NetWeight, decimal Volume);

public static class WorkOrderRules
{
    /// <summary>
    /// With scale set, each line's quantity is the main quantity split by mainRatio and multiplied
    /// by the amount's Ratio; without scale, or when that gives zero or less, the amount's own
    /// Quantity is used. Example: quantity 10 and factor 2 give a main quantity of 20; if
    /// Divide(20, 4) returns 5 and Ratio is 3, the line quantity is 15.
    /// </summary>
    public static WorkOrderTotals Calculate(decimal quantity, decimal factor, decimal mainRatio, decimal generalWaste,
        decimal laborPercent, IEnumerable<WorkOrderAmount> source, bool scale)
    {
        var amounts = source.ToArray();
        var main = quantity * factor;
        var lines = amounts.Select(m => {
            var mainValue = ProductionRecipeMath.Divide(main, mainRatio) * m.Ratio;
            var value = scale && mainValue > 0 ? mainValue : m.Quantity;
            var wastePercent = m.WastePercent == 0 ? generalWaste : m.WastePercent;
            // Under scale, waste is still taken from mainValue even when value fell back to
            // Quantity. A WastePercent of zero uses generalWaste instead, so 15 at 10 percent
            // gives 1.5.
            var waste = scale ? mainValue / 100 * wastePercent : value / 100 * wastePercent;
            // Cost is charged on quantity plus waste, times Factor: a cost of 2 and a factor of 1
            // give 2 × 16.5 = 33.
            return new WorkOrderCalculatedLine(value, value * m.Factor, waste, m.Cost * (value + waste) * m.Factor);
        }).ToArray();
        var materialAmount = lines.Sum(l => l.Amount);
        // Labor is a percentage of material cost alone, so 33 at 10 percent adds 3.3.
        var laborAmount = materialAmount / 100 * laborPercent;
        var total = materialAmount + laborAmount;
        // Weights and volume multiply each line's Quantity without waste or Factor. UnitCost
        // divides the total by the main quantity through Divide.
        return new WorkOrderTotals(lines, main, materialAmount, laborAmount, total, ProductionRecipeMath.Divide(total, main),
            amounts.Select((m, i) => m.GrossWeight * lines[i].Quantity).Sum(),
            amounts.Select((m, i) => m.NetWeight * lines[i].Quantity).Sum(),
            amounts.Select((m, i) => m.Volume * lines[i].Quantity).Sum());
    }

    /// <summary>
    /// Type defaults to text when it is omitted.
    /// </summary>
    static ProductionField F(string field, string title, string type = "text")
        => new(field, title, type);

    public static readonly ProductionField[] Header =
    [
        F("No", "No"), F("Tarih", "Tarih Saat", "date"), F("Ozelkod", "Özel Kodu"), F("BolumKodu", "Şb / Bölüm"),
        F("Durumu", "Durumu", "integer"), F("Kapatildi", "Kapatıldı", "checkbox"),
        F("MalzemeId", "Üretilecek Ürün", "integer"), F("Miktar", "Miktar", "decimal"),
        F("Brm", "Birimi"), F("BrmSira", "Birim Sırası", "integer"), F("BrmCarpani", "Birim Çarpanı", "decimal"),
        F("AmbarId", "Üretim Ambarı", "integer"), F("OrtakRecete", "Ortak Reçete", "checkbox"),
        F("ReceteId", "Reçete", "integer"), F("OrtakReceteKalemId", "Ortak Reçete Ürünü", "integer"),
        F("PlanlananBaslangicTarihi", "Planlanan Başlangıç", "date"), F("PlanlananBitisTarihi", "Planlanan Bitiş", "date"),
        F("Aciklama", "Açıklama"), F("UretimYapan1", "Üretimi Yapanlar 1"), F("UretimYapan2", "Üretimi Yapanlar 2"),
        F("UretimMuduru", "Üretim Müdürü"), F("KaliteKontrolSorumlusu", "Kalite Kontrol Sorumlusu"), F("KKontDolumPaketNo", "Dolum Paket No"),
        F("KKontTankDepoNo", "Tank Depo No"), F("KaliteKontrolId", "Kalite Kontrol Kriteri", "integer"),
        F("MiktarBasinaLotveKaliteKontrololsun", "Miktar Başına Lot ve Kalite Kontrol", "checkbox")
    ];

    public static readonly ProductionField[] Lines =
    [
        F("MalzemeId", "Malzeme", "integer"), F("Birimi", "Birimi"), F("BrmSira", "Birim Sırası", "integer"),
        F("BrmCarpani", "Birim Çarpanı", "decimal"), F("Miktar", "Miktar", "decimal"),
        F("Oran", "Oran", "decimal"), F("FireOran", "Fire Oranı", "decimal"),
        F("Aciklama", "Satır Açıklaması"), F("SarfAmbar", "Sarf Ambarı", "integer"),
        F("FifoBrmMaliyet", "Maliyet", "decimal"), F("ReceteDetayId", "Reçete Detay Id", "integer")
    ];

    public static readonly ProductionField[] Quality =
    [F("Kriter", "Kriter Açıklaması"), F("OlmasiGerekenDeger", "Olması Gereken Değer"), F("GozlemlenenDeger", "Ölçüm Değeri")];
}
