/*
 * Applies the editing rules for a single material card. Fields maps each editable card field to
 * its kind, and Parse uses such a kind to turn submitted text into a typed value with range
 * checks. NormalizeUnits rewrites the conversion factors of units 2 to 4 against their divisors,
 * and ValidateWithholding checks a withholding ratio. Rule violations throw CardRuleException.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Pure material card editing rules.</summary>
public static class MaterialCardEditing
{
    /// <summary>
    /// Keys are matched with ordinal, case-sensitive comparison. The four kinds used here are
    /// "text", "number", "integer" and "boolean", which are the values Parse distinguishes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Adi"] = "text", ["Adi2"] = "text", ["Adi3"] = "text", ["Kodu"] = "text", ["Aciklama1"] = "text", ["Aciklama2"] = "text",
        ["AlisKdv"] = "number", ["Brm1"] = "text", ["Brm1BrutKg"] = "number", ["Brm1Hacim"] = "number", ["Brm1NetKg"] = "number",
        ["En"] = "number", ["Boy"] = "number", ["Yukseklik"] = "number", ["OlcuBrm"] = "text", ["DisCapBoru"] = "number", ["IcCapBoru"] = "number",
        ["Brm2"] = "text", ["Brm2BrutKg"] = "number", ["Brm2Hacim"] = "number", ["Brm2NetKg"] = "number", ["Brm2Carpan"] = "number",
        ["Brm3"] = "text", ["Brm3BrutKg"] = "number", ["Brm3Hacim"] = "number", ["Brm3NetKg"] = "number", ["Brm3Carpan"] = "number",
        ["Brm4"] = "text", ["Brm4BrutKg"] = "number", ["Brm4Carpan"] = "number", ["Brm4Hacim"] = "number", ["Brm4NetKg"] = "number",
        ["Brm2Bolen"] = "number", ["Brm3Bolen"] = "number", ["Brm4Bolen"] = "number",
        ["Kdv"] = "number", ["StokDurmaGunSayisi"] = "integer", ["TeknikServisTakipli"] = "boolean", ["SeriNegatifSeviyeIzinli"] = "boolean",
        ["Ozelkod1"] = "text", ["Ozelkod2"] = "text", ["Ozelkod3"] = "text", ["Ozelkod4"] = "text", ["Ozelkod5"] = "text",
        ["TedarikTuru"] = "integer", ["TaritiliUrun"] = "boolean", ["UretimKgDaKullanıilanAmbalaj"] = "number", ["TevfikatVar"] = "boolean",
        ["TevfikatAlisPay"] = "number", ["TevfikatAlisPayda"] = "number", ["TevfikatSatisPay"] = "number", ["TevfikatSatisPayda"] = "number",
        ["EtiketCarpan"] = "number", ["EtiketBolen"] = "number", ["InsaatBlok"] = "text", ["InsaatKat"] = "text", ["InsaatNo"] = "text",
        ["UreticiKodu"] = "text", ["MalFazlasi"] = "number", ["MalFazlasiHediyesi"] = "number", ["MalFazlasi2"] = "number",
        ["MalFazlasiHediyesi2"] = "number", ["MalFazlasi3"] = "number", ["MalFazlasiHediyesi3"] = "number", ["LotTakibi"] = "boolean",
        ["YerlilikOraniBilgisi"] = "text", ["RestaurantSecenek1"] = "text", ["RestaurantSecenek2"] = "text", ["RestaurantSecenek3"] = "text",
        ["RestaurantSecenek4"] = "text", ["RestaurantSecenek5"] = "text", ["RestaurantSecenek6"] = "text", ["EkVergiOrani"] = "number",
        ["EkVergiOraniAlis"] = "number", ["KimyasalAktifMaddeDegeri"] = "number", ["HksAnalizeGonderilir"] = "boolean",
        ["FiyatS1"] = "number", ["FiyatS2"] = "number", ["FiyatS3"] = "number", ["FiyatS4"] = "number", ["FiyatS5"] = "number",
        ["FiyatA1"] = "number", ["FiyatA2"] = "number", ["FiyatA3"] = "number", ["FiyatA4"] = "number", ["FiyatA5"] = "number",
        ["FiyatM1"] = "number", ["FiyatM2"] = "number", ["FiyatM3"] = "number", ["FiyatSI1"] = "number", ["FiyatSI2"] = "number",
        ["FiyatAI1"] = "number", ["FiyatAI2"] = "number", ["FiyatDovizliMaliyet1"] = "number", ["B2bYayinla"] = "boolean",
        ["BinekAracGiderleri"] = "boolean", ["BinekAracKiralama"] = "boolean", ["Marka"] = "text", ["Tipi1"] = "text", ["Tipi2"] = "text",
        ["Tipi3"] = "text", ["Tipi4"] = "text", ["Tipi5"] = "text", ["EkAlan1"] = "text", ["EkAlan2"] = "text", ["EkAlan3"] = "text",
        ["EkAlan4"] = "text", ["EkAlan5"] = "text", ["RestaurantYazicisi"] = "text", ["RestaurantUrunu"] = "boolean", ["RaporlardaGizle"] = "boolean",
        ["GiderKategorisi"] = "text", ["EticaretBarkod1"] = "text", ["GiderTuru"] = "text", ["TicimaxUrunId"] = "text", ["TicimaxYayinla"] = "boolean",
        ["MetalSacUrunu"] = "boolean", ["RestaurantOtomatikUretilecek"] = "boolean", ["KullYeriMobil"] = "boolean", ["KullYeriSatis"] = "boolean",
        ["KullYeriAlis"] = "boolean", ["KullYeriUretim"] = "boolean", ["OlcuDensity_kg_m3"] = "number", ["OlcuMiktarDonusumTuru"] = "integer",
        ["OlcuMiktarHesaplasin"] = "boolean", ["KesimTipi"] = "integer", ["TesterePayiKullan"] = "boolean", ["TesterePayiTip"] = "integer",
        ["TesterePayiDeger"] = "number", ["YatirimTesvikKodu"] = "text", ["UretimSeriDavranimi"] = "integer", ["IlacTibbiCihazTipi"] = "text",
        ["IlacTibbiCihazSeriNo"] = "text", ["ETicaretFiyat"] = "number", ["ETicaretYayinla"] = "boolean", ["PazarYeriGonderTrendyol"] = "boolean",
        ["PazarYeriFiyatTrendyol"] = "number", ["PazarYeriGonderHepsiburada"] = "boolean", ["PazarYeriFiyatHepsiBurada"] = "number",
        ["PazarYeriGonderCicekSepeti"] = "boolean", ["PazarYeriFiyatCicekSepeti"] = "number", ["PazarYeriGonderN11"] = "boolean",
        ["PazarYeriFiyatN11"] = "number", ["PazarYeriGonderGittigidiyor"] = "boolean", ["PazarYeriFiyatGittiGidiyor"] = "number",
        ["PazarYeriGonderAmazon"] = "boolean", ["PazarYeriFiyatAmazon"] = "number", ["PazarYeriGonderAliexpress"] = "boolean",
        ["PazarYeriFiyatAliexpress"] = "number", ["PazarYeriGonderEptt"] = "boolean", ["PazarYeriFiyatEptt"] = "number", ["RestaurantKategorisi"] = "text"
    };

    /// <summary>
    /// True only when materialId is positive and targetType is neither 5 nor 6.
    /// </summary>
    public static bool RequiresChildTypeCheck(int materialId, int targetType) => materialId > 0 && targetType is not (5 or 6);

    public static object Parse(string key, string kind, string text)
    {
        // Only the exact lowercase strings "true" and "false" are accepted; "True", "1" or an
        // empty string throw.
        if (kind == "boolean") return text == "true" ? true : text == "false" ? false : throw new CardRuleException(key + " geçerli bir seçim olmalı.");
        if (kind is "number" or "integer")
        {
            // Blank numeric input becomes null rather than 0, so the caller receives no number for
            // that field.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Same format as the bulk parser: optional sign and "." decimal point only, no
            // grouping or exponent.
            if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)) throw new CardRuleException(key + " sayısal olmalı.");
            // An integer value must be whole and fit in int: "3.0" is accepted and returned as 3,
            // while "3.5" throws.
            if (kind == "integer" && (decimal.Truncate(number) != number || number is < int.MinValue or > int.MaxValue)) throw new CardRuleException(key + " tam sayı olmalı.");
            // The four tax-rate keys are limited to 0–100 inclusive, whichever numeric kind they
            // arrive with.
            if (key is "Kdv" or "AlisKdv" or "EkVergiOrani" or "EkVergiOraniAlis" && number is < 0 or > 100) throw new CardRuleException(key + " 0 ile 100 arasında olmalı.");
            // Integers are returned boxed as int and numbers as decimal. Text and unknown kinds
            // fall through and return the raw string.
            return kind == "integer" ? (object)(int)number : number;
        }
        return text;
    }

    /// <summary>
    /// For each unit 2–4 whose factor or divisor is being changed, it converts the factor the user
    /// sees into the stored factor, which is the displayed factor divided by the divisor. Example:
    /// the original stores Carpan 0.5 with Bolen 4, so the displayed factor is 2; changing only
    /// Bolen to 8 stores Carpan 2/8 = 0.25.
    /// </summary>
    public static void NormalizeUnits(Dictionary<string, object> changes, IReadOnlyDictionary<string, object> original)
    {
        for (var unit = 2; unit <= 4; unit++)
        {
            var factor = "Brm" + unit + "Carpan"; var divisor = "Brm" + unit + "Bolen";
            // Units where neither value is submitted keep their stored factor untouched.
            if (!changes.ContainsKey(factor) && !changes.ContainsKey(divisor)) continue;
            // A missing divisor counts as 1. The target divisor is the submitted one, or the
            // original divisor if none was submitted.
            var sourceDivisor = Number(original.GetValueOrDefault(divisor), 1M); var targetDivisor = Number(changes.GetValueOrDefault(divisor, original.GetValueOrDefault(divisor)), 1M);
            if (targetDivisor <= 0) throw new CardRuleException(divisor + " sıfırdan büyük olmalı.");
            // A submitted factor is taken as already in displayed form. Otherwise the stored
            // factor is scaled back up by the old divisor. A submitted blank (null from Parse)
            // becomes 0 and is rejected by the check below.
            var displayedFactor = changes.TryGetValue(factor, out var value) ? Number(value) : Number(original.GetValueOrDefault(factor)) * (sourceDivisor > 1 ? sourceDivisor : 1);
            if (displayedFactor <= 0) throw new CardRuleException(factor + " sıfırdan büyük olmalı.");
            // The factor is always rewritten, even when only the divisor changed. A divisor
            // between 0 and 1 leaves the factor undivided, so 12 with divisor 4 stores 3, while 12
            // with divisor 0.5 stores 12.
            changes[factor] = targetDivisor > 1 ? displayedFactor / targetDivisor : displayedFactor;
        }
    }

    public static void ValidateWithholding(decimal pay, decimal denominator)
    {
        // Both parts must be non-negative and pay must not exceed the denominator. A positive pay
        // also needs a positive denominator: 3/10 and 0/0 pass, while 5/0 and 11/10 throw.
        if (pay < 0 || denominator < 0 || pay > denominator || pay > 0 && denominator == 0) throw new CardRuleException("Tevkifat pay/payda değerlerini kontrol edin.");
    }

    /// <summary>
    /// Null yields the fallback. Other values go through Convert.ToDecimal with invariant culture,
    /// so a string value is parsed as well.
    /// </summary>
    internal static decimal Number(object value, decimal fallback = 0) => value == null ? fallback : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
}
