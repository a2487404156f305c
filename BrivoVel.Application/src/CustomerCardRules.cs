/*
 * Static validation and preparation helpers for customer cards, whose values travel as
 * string-to-string dictionaries keyed by the field keys listed in CustomerCardFields.All. Every
 * check fails by throwing CardRuleException and returns nothing on success. ValidateMode and
 * ValidateChanges screen the incoming request, Defaults and Copy build starting values, and
 * ValidateValues, ValidateTypeTransition and Confirm check the values before saving. Fingerprint
 * gives a hash that depends only on the content.
 */
namespace BrivoVel.Application;

public static class CustomerCardRules
{
    /// <summary>
    /// Mode must be new, edit or copy, and the id must be zero exactly when the mode is new:
    /// ("new", 0) and ("copy", 3) pass, while ("edit", 0) and ("new", 5) throw.
    /// </summary>
    public static void ValidateMode(string mode, int id)
    {
        if (!new[] { "new", "edit", "copy" }.Contains(mode) || (mode == "new") != (id == 0) || id < 0)
            throw new CardRuleException("Cari işlem türü veya kimliği geçersiz.");
    }
    public static Dictionary<string, string> Defaults()
    {
        var values = new Dictionary<string, string>
        {
            ["Kodu"] = "", ["Adi"] = "", ["Aktif"] = "true", ["Turu"] = "0", ["Ulke"] = "TR", ["SirketTuru"] = "1", ["KullanimTuru"] = "0",
            ["SektorKodu"] = "0", ["SabitFiyatSira"] = "1", ["DovizTuru"] = "1", ["RaporlamaDovizTuru"] = "1",
            ["OdemeTipi"] = "0", ["HesapKapatmaTipi"] = "0", ["EfaturaSenaryo"] = "0", ["EIrsaliyeSenaryo"] = "0",
            ["KonumLatitude"] = "0", ["KonumLongitude"] = "0", ["RiskDavranim"] = "0", ["Risklimit"] = "0",
            ["IslemTarihiKilitGunSayisi"] = "0", ["VadeTarihiGunSayisi"] = "0"
        };
        // TryAdd leaves the keys listed above untouched, so only boolean fields without an
        // explicit default get "false".
        foreach (var field in CustomerCardFields.All.Where(f => f.Kind == "boolean")) values.TryAdd(field.Key, "false");
        return values;
    }
    public static void ValidateValues(IReadOnlyDictionary<string, string> values, IReadOnlyList<string> required, IEnumerable<string>? changed = null)
    {
        // Required keys are checked first: a missing key or a blank value throws, naming the field
        // label, or the key when no field matches.
        foreach (var field in required)
            if (!values.TryGetValue(field, out var value) || string.IsNullOrWhiteSpace(value))
                throw new CardRuleException((CustomerCardFields.All.FirstOrDefault(f => f.Key == field)?.Label ?? field) + " zorunlu alandır.");
        foreach (var field in CustomerCardFields.All)
        {
            // When a changed set is given, only those keys are checked, and keys absent from the
            // values are always skipped.
            if (changed is not null && !changed.Contains(field.Key)) continue;
            if (!values.TryGetValue(field.Key, out var value)) continue;
            // These two choices must not be blank when present, so they are checked before the
            // empty-value skip below.
            if (field.Key == "RiskDavranim" && string.IsNullOrWhiteSpace(value)) throw new CardRuleException("Risk limiti davranımı seçin.");
            if ((field.Key is "EfaturaSenaryo" or "EIrsaliyeSenaryo") && string.IsNullOrWhiteSpace(value)) throw new CardRuleException("E-Belge gönderim senaryosu seçin.");
            // An empty value skips every format check. A whitespace-only value is not skipped and
            // goes on to the checks.
            if (string.IsNullOrEmpty(value)) continue;
            if (value.Length > 4000) throw new CardRuleException(field.Label + " çok uzun.");
            if (field.Options is not null && !field.Options.Any(o => o.Value == value)) throw new CardRuleException(field.Label + " seçimi geçersiz.");
            // Only a leading sign and a decimal point are allowed, in invariant culture: "-12.5"
            // passes, while "1,000" and " 3" fail.
            if (field.Kind == "number" && !decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out _)) throw new CardRuleException(field.Label + " sayısal olmalı.");
            // NumberStyles.None accepts digits only, so signs are rejected and the range is
            // effectively 0 to 9999.
            if (field.Kind == "integer" && (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var integer) || integer > 9999)) throw new CardRuleException(field.Label + " 0–9999 arasında tam sayı olmalı.");
            if (field.Key is "KonumLatitude" or "KonumLongitude") CustomerLocationRules.Validate(field.Key, value);
            if (field.Kind == "date" && !DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) throw new CardRuleException(field.Label + " tarihi geçersiz.");
            // Only the lowercase literals pass: "True" fails.
            if (field.Kind == "boolean" && value is not ("true" or "false")) throw new CardRuleException(field.Label + " değeri geçersiz.");
        }
    }
    public static string? OptionLabel(string fieldKey, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Single throws if the key does not match exactly one field. An unknown value, or a field
        // without options, throws CardRuleException instead.
        var field = CustomerCardFields.All.Single(f => f.Key == fieldKey);
        return field.Options?.FirstOrDefault(o => o.Value == value)?.Label ?? throw new CardRuleException(field.Label + " seçimi geçersiz.");
    }
    /// <summary>
    /// Pairs are sorted ordinally by key before JSON serialisation, so insertion order does not
    /// change the SHA-256 result, which is returned as uppercase hex.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string, string> values) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(values.OrderBy(p => p.Key, StringComparer.Ordinal)))));
    public static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> source)
    {
        var values = source.ToDictionary(p => p.Key, p => p.Value);
        // A copy must not reuse the source's codes, so these keys are set to empty even when the
        // source lacks them.
        values["Kodu"] = "";
        values["OncekiKodu"] = "";
        values["MuhasebeKodu"] = "";
        values["MuhasebeNazimHesap"] = "";
        return values;
    }
    public static void ValidateChanges(IReadOnlyDictionary<string, string>? changes)
    {
        // Rejects a null set, more than 128 entries or more than 128,000 characters in all, with
        // null values counting as zero.
        if (changes is null || changes.Count > 128 || changes.Values.Sum(v => v?.Length ?? 0) > 128_000)
            throw new CardRuleException("Cari alanları geçersiz veya çok uzun.");
        // Each key must name a known field that is not read-only.
        foreach (var key in changes.Keys)
            if (!CustomerCardFields.All.Any(f => f.Key == key && !f.ReadOnly)) throw new CardRuleException("Desteklenmeyen veya salt okunur alan gönderildi.");
    }
    public static void Confirm(IReadOnlyList<string> warnings, IReadOnlyList<string>? accepted)
    {
        // Matching is exact string equality. A null accepted list leaves every warning unhandled,
        // which raises a 409 listing them.
        var unhandled = warnings.Where(w => accepted is null || !accepted.Contains(w)).ToArray();
        if (unhandled.Length != 0) throw new CardRuleException("Kaydetmeden önce uyarıları kontrol edin.", 409, unhandled);
    }
    public static void ValidateTypeTransition(string mode, IReadOnlyDictionary<string, string> original, IReadOnlyDictionary<string, string> values)
    {
        var originalType = original.GetValueOrDefault("Turu");
        var currentType = values.GetValueOrDefault("Turu");
        // Only edits are checked, with null for a missing Turu: "1" to "2" passes, while "1" to
        // "3" or "3" to null throws.
        if (mode == "edit" && originalType != currentType && (new[] { "3", "4", "6", "7", "90" }.Contains(originalType) || new[] { "3", "4", "6", "7", "90" }.Contains(currentType)))
            throw new CardRuleException("Gönderilen cari türleri arasında geçiş için ERP tür/tarihçe işlemi kullanılmalıdır.");
    }
}
