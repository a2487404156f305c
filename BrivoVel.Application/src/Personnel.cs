/*
 * Validates and converts personnel card data. The records describe field definitions, save
 * requests, pending documents and commands. PersonnelRules filters rows by status, turns string
 * input into typed values according to each field's Kind, and enforces the identity-number and
 * deletion rules. Bad input raises ArgumentException, and a blocked deletion raises
 * CardRuleException with 409.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PersonnelField(string Key, string Label, string Group = "", string Kind = "text", string[]? Options = null, string? Control = null, bool ReadOnly = false);

public sealed record PersonnelSave(int Id, string Scope, string Version, Dictionary<string, string> Values, Dictionary<string, string>[] Family, PersonnelPendingDocument[]? Documents = null);

public sealed record PersonnelPendingDocument(string Name, string Description, string Content);

public sealed record PersonnelCommand(int Id, string Scope, string Version, bool Approved = false);

public static class PersonnelRules
{
    public static readonly string[] Programs = ["7-1-1", "11-1-1", "12-1-1", "15-1-5"];
    /// <summary>
    /// Status 0 shows every row, 1 rows that are active and not left, 2 rows that are active and
    /// left, and 3 rows whose Aktif is false. A row with a missing or null Aktif matches only 0,
    /// and any other status throws.
    /// </summary>
    public static bool VisibleInStatus(IReadOnlyDictionary<string, object?> row, int status)
        => status switch { 0 => true, 1 => row.GetValueOrDefault("Aktif") is true && row.GetValueOrDefault("IstenAyrildi") is not true, 2 => row.GetValueOrDefault("Aktif") is true && row.GetValueOrDefault("IstenAyrildi") is true, 3 => row.GetValueOrDefault("Aktif") is false, _ => throw new ArgumentException("Personel durumu geçersiz.") };

    public static Dictionary<string, object?> Parse(IReadOnlyList<PersonnelField> fields, Dictionary<string, string> input)
    {
        // One unknown key rejects the whole input before anything is parsed.
        if (input.Keys.Except(fields.Select(f => f.Key)).Any()) throw new ArgumentException("Personel alanı geçersiz.");
        var values = new Dictionary<string, object?>();
        // Read-only fields present in input are skipped silently. Keys absent from input get no
        // entry, so callers can tell "not sent" apart from "cleared" (null).
        foreach (var field in fields.Where(f => input.ContainsKey(f.Key) && !f.ReadOnly))
        {
            var value = input[field.Key] ?? "";
            // An 8 MB image grows to about 11,184,812 base64 characters, which fits under this
            // 12,582,912 limit.
            if (value.Length > 12_582_912) throw new ArgumentException($"{field.Label} çok uzun.");
            // Kinds without a case, such as "text", keep the raw string.
            object? parsed = value;
            switch (field.Kind)
            {
                // An empty string becomes null for every typed kind. Only a sign and a point are
                // allowed, so "-12.5" gives -12.5m while "1,000" is rejected.
                case "decimal": if (value != "" && !decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var ignoredDecimal)) throw new ArgumentException($"{field.Label} geçersiz."); parsed = value == "" ? null : decimal.Parse(value, CultureInfo.InvariantCulture); break;
                case "integer": if (value != "" && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ignoredInteger)) throw new ArgumentException($"{field.Label} geçersiz."); parsed = value == "" ? null : int.Parse(value, CultureInfo.InvariantCulture); break;
                case "boolean": if (value != "" && !bool.TryParse(value, out var ignoredBoolean)) throw new ArgumentException($"{field.Label} geçersiz."); parsed = value == "" ? null : bool.Parse(value); break;
                // RoundtripKind keeps a trailing "Z" or offset as the DateTime's Kind.
                case "date": if (value != "" && !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ignoredDate)) throw new ArgumentException($"{field.Label} geçersiz."); parsed = value == "" ? null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); break;
                case "image":
                    try { parsed = value == "" ? null : Convert.FromBase64String(value); }
                    catch (FormatException) { throw new ArgumentException("Personel resmi geçersiz."); }
                    // The 8,388,608-byte limit applies to the decoded bytes.
                    if (parsed is byte[] image && image.Length > 8_388_608) throw new ArgumentException("Resim en fazla 8 MB olabilir.");
                    break;
            }
            values[field.Key] = parsed;
        }
        return values;
    }

    public static void Required(IReadOnlyDictionary<string, object?> row)
    {
        // A missing or null TckNo yields a null length and fails as well.
        if (Convert.ToString(row.GetValueOrDefault("TckNo"))?.Length != 11) throw new ArgumentException("TC Kimlik No 11 haneli olmalıdır.");
    }

    public static void CanDelete(IReadOnlyDictionary<string, object?> row, bool movements)
    {
        // A missing or non-bool Aktif also blocks deletion. Only false reaches the movement check.
        if (row.GetValueOrDefault("Aktif") is not bool || (bool)row["Aktif"]!) throw new CardRuleException("Personel aktif silinemez. Önce aktif değil yapınız.", 409, null);
        if (movements) throw new CardRuleException("Personel hareket görmüş, silinemez.", 409, null);
    }
}
