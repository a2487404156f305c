/*
 * Holds the variant type labels and input checks for variant definitions. A type index maps to a
 * label, dimension text parses to a decimal, and a definition is validated together with its
 * detail ids. Every failure raises CardRuleException.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Malzeme varyant tanımı listesi ve ekran çekirdeğini AnaForm karşılıkları.</summary>
public static class MaterialVariantDefinitionRules
{
    public const string ListProgram = "1-1-10", EditorProgram = "";
    public static readonly string[] Types = ["Renk", "Beden", "Kavala", "Ebat", "Diğer 2", "Diğer 3", "Diğer 4", "Diğer 5"];
    /// <summary>
    /// A null type or any value outside 0–7 yields an empty label.
    /// </summary>
    public static string TypeLabel(int? type) => type is >= 0 and < 8 ? Types[type.Value] : "";
    public static decimal? Dimension(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // Only a leading sign and a decimal point are allowed, in invariant culture, so "-2.5"
        // parses but "1,5" or " 3" throws.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            throw new CardRuleException("En/Boy için geçerli bir ondalık değer girin.");
        return number;
    }
    public static void Validate(int id, int? type, string code, string description, IEnumerable<int> detailIds)
    {
        if (id < 0 || code is null || description is null || code.Length > 4000 || description.Length > 4000)
            throw new CardRuleException("Varyant tanımı geçersiz.");
        var details = detailIds.ToArray();
        // Zero ids may repeat, but positive ids must be unique: [0, 0, 3] passes and [3, 3]
        // throws.
        if (details.Any(x => x < 0) || details.Where(x => x > 0).Distinct().Count() != details.Count(x => x > 0))
            throw new CardRuleException("Varyant detay kimlikleri geçersiz.");
    }
}
