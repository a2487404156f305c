/*
 * Turns a line's measurement values into a quantity for materials set to compute quantity from
 * measurements. Resolve reads the material's flag, density, cutting type and conversion setting,
 * then Quantity passes the dimensions to OlcuHesaplayici.Compute and picks or scales one of its
 * results.
 */
namespace BrivoVel.Application;

public static class InvoiceLineMeasurements
{
    /// <summary>
    /// The only accepted measurement keys, matched case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> Fields = "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate".Split(',').ToHashSet(StringComparer.Ordinal);
    public static void Validate(IReadOnlyDictionary<string, decimal?>? values, string document = "Fatura")
    { if (values is not null && (values.Count > Fields.Count || values.Keys.Any(key => !Fields.Contains(key)))) throw new ArgumentException(document + " satırı ölçü alanı geçersiz."); }
    public static decimal Resolve(IReadOnlyDictionary<string, object?> material, IReadOnlyDictionary<string, decimal?>? values, decimal current)
    {
        Validate(values);
        // The flag must be a boxed bool true, and a density must be present. Otherwise the
        // caller's current quantity is kept unchanged.
        if (material.GetValueOrDefault("OlcuMiktarHesaplasin") is not true || material.GetValueOrDefault("OlcuDensity_kg_m3") is null or DBNull || values is null) return current;
        var cuttingRaw = material.GetValueOrDefault("KesimTipi");
        int cuttingFallback = 3;
        // A missing cutting type falls back to 3, and a missing conversion falls back to 0.
        int cutting = cuttingRaw is null or DBNull ? cuttingFallback : Convert.ToInt32(material["KesimTipi"]);
        var conversionRaw = material.GetValueOrDefault("OlcuMiktarDonusumTuru");
        int conversionFallback = 0;
        var conversion = conversionRaw is null or DBNull ? conversionFallback : Convert.ToInt32(material["OlcuMiktarDonusumTuru"]);
        return Quantity(values, Convert.ToDecimal(material["OlcuDensity_kg_m3"]), cutting, conversion);
    }

    public static decimal Quantity(IReadOnlyDictionary<string, decimal?> values, decimal density, int cuttingType, int conversion)
    {
        // Keys that are absent pass through as null.
        decimal? V(string key) => values.GetValueOrDefault(key);
        var r = OlcuHesaplayici.Compute(new DimInputs { OlcuL = V("OlcuL"), OlcuW = V("OlcuW"), OlcuTh = V("OlcuTh"), OlcuOuthDim = V("OlcuOuthDim"), OlcuIInnDim = V("OlcuIInnDim"), OlcuRoll = V("OlcuRoll"), OlcuPiech = V("OlcuPiech"), OlcuCuttToler = V("OlcuCuttToler"), OlcuScrapRate = V("OlcuScrapRate") }, density, cuttingType);
        // Conversions 3 to 5 scale results; for example, conversion 3 turns 2500 kg into 2.5. Any
        // other code throws rather than saving an uncomputed quantity.
        return conversion switch { 0 => r.CalcKG, 1 => r.CalcM2, 2 => r.CalcM3, 3 => r.CalcKG / 1000m, 4 => r.CalcM2 / 100m, 5 => r.CalcM3 / 100m, _ => throw new CardRuleException("Ölçü miktar dönüşümü desteklenmiyor; hesaplanmadan kayıt yapılmadı.", 409, null) };
    }
}
