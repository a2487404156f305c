/*
 * Describes form fields and converts posted strings into typed values by each field's Kind. Parse
 * first rejects the whole input if it holds any key that matches no field. It then converts each
 * writable field that was sent, throwing ArgumentException with the field's label on bad text. The
 * records carry save and command payloads keyed by Id, Scope and Version.
 */
namespace BrivoVel.Application;

using System.Globalization;

public sealed record ErpField(
    string Key,
    string Label,
    string Group,
    string Kind,
    string[] Options = null,
    bool ReadOnly = false);

public static class ErpFieldValues {
    public static Dictionary<string, object> Parse(IReadOnlyList<ErpField> fields, IReadOnlyDictionary<string, string> input) {
        if (input.Keys.Except(fields.Select(f => f.Key)).Any()) {
            throw new ArgumentException("Kayıt alanı geçersiz.");
        }
        Dictionary<string, object> values = new Dictionary<string, object>();
        // Read-only fields are skipped even when posted. Unsent fields are absent from the result,
        // so callers can tell "not sent" apart from a value sent empty, which typed kinds store as
        // null.
        foreach (ErpField f in fields.Where(f => !f.ReadOnly && input.ContainsKey(f.Key))) {
            string value = input[f.Key] ?? "";
            // For example, decimal "-12.50" becomes -12.50m, "1,5" throws, and "" becomes null. A
            // date keeps a "Z" or offset kind through RoundtripKind. An unknown Kind stores the
            // raw string.
            values[f.Key] = f.Kind switch {
                "decimal" => value == "" ? null : decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number) ? number : throw new ArgumentException(f.Label + " geçersiz."),
                "integer" => value == "" ? null : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : throw new ArgumentException(f.Label + " geçersiz."),
                "boolean" => value == "" ? null : bool.TryParse(value, out bool flag) ? flag : throw new ArgumentException(f.Label + " geçersiz."),
                "date" => value == "" ? null : DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date) ? date : throw new ArgumentException(f.Label + " geçersiz."),
                "image" => Image(value),
                _ => value
            };
        }
        return values;
    }

    private static byte[] Image(string text) {
        // An empty image clears to null, and text that is not valid base64 becomes an
        // ArgumentException, matching the other kinds' failures.
        if (text == "") {
            return null;
        }
        try {
            return Convert.FromBase64String(text);
        } catch (FormatException) {
            throw new ArgumentException("Resim geçersiz.");
        }
    }
}

public sealed record FixedAssetSave(
    int Id,
    string Scope,
    string Version,
    Dictionary<string, string> Values,
    Dictionary<string, string>[] Features,
    Dictionary<string, string> Pictures);

public sealed record FixedAssetCommand(
    int Id,
    string Scope,
    string Version);
