/*
 * Checks each key against one of two fixed name sets, chosen by stage, and converts the values to
 * int or string.
 */
using System.Text.Json;

namespace BrivoVel.Application;
public static class WorkTypeRules {
    public const string Program = "44-003-001";
    public static Dictionary<string, object?> Parse(IReadOnlyDictionary<string, JsonElement> values, bool stage) {
        var parsed = new Dictionary<string, object?>();
        foreach (var (name, value) in values) {
            if (stage ? name is not ("Aciklama" or "SureDk" or "DepertmanId")
                      : name is not ("Kodu" or "Adi" or "HizmetKodu"))
                throw new ArgumentException("İş tanım tipi alanı geçersiz: " + name);
            // Only in stage mode do SureDk and DepertmanId accept null or a JSON number that fits
            // in Int32; "30" or 1.5 throw CardRuleException.
            if (stage && name is "SureDk" or "DepertmanId") {
                if (value.ValueKind == JsonValueKind.Null) parsed[name] = null;
                else if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var n)) throw new CardRuleException(name + " için tam sayı girin.");
                else parsed[name] = n;
            } else {
                // Other keys take a string or null, since GetString returns null for JSON null; a
                // number such as 5 throws.
                if (value.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) throw new ArgumentException(name + " için metin girin.");
                parsed[name] = value.GetString();
            }
        }
        return parsed;
    }
}
