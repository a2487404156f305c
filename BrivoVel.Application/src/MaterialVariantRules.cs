/*
 * Expands the selected variant details into every combination across eight type axes, and turns a
 * combination into a colon-joined key. SourceBarcode builds a numeric barcode with a trailing
 * check digit from a material id and a variant id.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Eski MalzemeServis.GetVaryantKombinasyonlar çıktısını deterministik üretir.</summary>
public static class MaterialVariantRules
{
    public static readonly string[] Fields = ["VaryantRenkDetayId", "VaryantBedenDetayId", "VaryantKavalaDetayId", "VaryantDiger1Id", "VaryantDiger2Id", "VaryantDiger3Id", "VaryantDiger4Id", "VaryantDiger5Id"];
    public static readonly string[] Labels = ["Renk", "Beden", "Kavala", "Diğer 1", "Diğer 2", "Diğer 3", "Diğer 4", "Diğer 5"];
    public static int[][] Combinations(IEnumerable<(int Id, int Type)> selected)
    {
        var details = selected.Distinct().ToArray();
        if (details.Any(d => d.Id <= 0 || d.Type is < 0 or > 7))
            throw new CardRuleException("Varyant seçimi geçersiz.");
        // There is one axis per type 0–7, in Fields order. An empty axis holds only 0, so with no
        // selection the result is a single all-zero row.
        var axes = Enumerable.Range(0, 8).Select(type => details
            .Where(d => d.Type == type).Select(d => d.Id).DefaultIfEmpty(0).ToArray()).ToArray();
        long count = 1;
        // The running product is checked after each axis, so the cartesian product never exceeds
        // 5,000 rows.
        foreach (var axis in axes) if ((count *= axis.Length) > 5000) throw new CardRuleException("Bir işlemde en fazla 5.000 varyant kombinasyonu oluşturulabilir.");
        IEnumerable<int[]> result = [Array.Empty<int>()];
        foreach (var axis in axes)
            result = result.SelectMany(prefix => axis.Select(id => prefix.Append(id).ToArray())).ToArray();
        return result.ToArray();
    }
    public static string Key(IEnumerable<int> values) => string.Join(':', values);
    public static string SourceBarcode(int material, int variant)
    {
        // D5 pads to five digits and [^5..] keeps the last five, so 123456 becomes 23456.
        static string LastFive(int id) { var value = id.ToString("D5", CultureInfo.InvariantCulture); return value[^5..]; }
        if (material <= 0 || variant <= 0) throw new CardRuleException("Varyant barkod kimliği geçersiz.");
        var prefix = "983" + LastFive(material) + LastFive(variant);
        var sum = 0;
        // Digits are weighted 1, 3, 1, … from the left. Material 12 and variant 7 give
        // 9830001200007 with a sum of 50, so the check digit is 0, because the outer % 10 turns 10
        // into 0.
        for (var i = 0; i < prefix.Length; i++) sum += (prefix[i] - '0') * ((i + 1) % 2 == 0 ? 3 : 1);
        return prefix + ((10 - sum % 10) % 10).ToString(CultureInfo.InvariantCulture);
    }
}
