/*
 * Validates column filters that arrive as JSON and applies them, along with a free-text search and
 * a single-column sort, to rows held as dictionaries. Parse checks every filter against a
 * field-to-type map ("text" or "number") before any row is touched. Apply then chains one Where
 * per filter, so every filter must match. MatchSpecial handles the checkState, textValues and
 * dateRanges operators and returns null for all others, which Apply then evaluates itself. All
 * text comparisons use Turkish culture and ignore case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BrivoVel.Application;

/// <summary>Grid sütun filtreleri; her tablodan bağımsız taşınabilir tek bir sözleşme.</summary>
public static class GridFilters
{
    // Türkçe kültür düzeltmeleri uygulanmış karşılaştırıcı (async sunucu thread'leri de dahil).
    private static readonly CompareInfo TextComparison = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;

    /// <summary>
    /// Maps each filterable field to "number" or "text". Extra columns become "number" only when
    /// their Format is exactly "number". ToDictionary throws if a key appears twice, so an extra
    /// column may not reuse a built-in name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
    {
        ["id"] = "number",
        ["active"] = "text",
        ["currencyCode"] = "text",
        ["code"] = "text",
        ["name"] = "text",
        ["typeName"] = "text",
        ["usage"] = "text",
        ["sector"] = "text",
        ["city"] = "text",
        ["district"] = "text",
        ["alias"] = "text",
        ["taxId"] = "text",
        ["taxNumber"] = "text",
        ["taxOffice"] = "text",
        ["phone"] = "text",
        ["email"] = "text",
        ["address"] = "text",
        ["balance"] = "number",
        ["currencyBalance"] = "number",
    }
    // Kişiselleştirilebilir ek sütunlar: kendi tiplerine göre filtrelenir.
    .Concat(from c in BrivoVel.Contracts.CustomerExtraColumns.All
            select new KeyValuePair<string, string>(c.Field, c.Format == "number" ? "number" : "text"))
    .ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// The JSON must be a string array with 1 to 24 entries, each non-null and at most 100
    /// characters. A JSON null becomes an empty array and is rejected like any other invalid value.
    /// </summary>
    public static string[] TextValues(string value)
    {
        string[] values;
        try { values = JsonSerializer.Deserialize<string[]>(value) ?? []; }
        catch (JsonException) { throw new ArgumentException("Sütun filtre değerleri geçersiz."); }
        if (values.Length is < 1 or > 24 || values.Any(v => v is null || v.Length > 100))
            throw new ArgumentException("Sütun filtre değerleri geçersiz.");
        return values;
    }

    /// <summary>
    /// Each range must be a two-item array of exact yyyy-MM-dd strings whose start is not after its
    /// end. Between 1 and 24 ranges are allowed.
    /// </summary>
    public static string[][] DateRanges(string value)
    {
        string[][] ranges;
        try { ranges = JsonSerializer.Deserialize<string[][]>(value) ?? []; }
        catch (JsonException) { throw new ArgumentException("Tarih aralıkları geçersiz."); }
        if (ranges.Length is < 1 or > 24 || ranges.Any(r => r is null || r.Length != 2
            || !DateOnly.TryParseExact(r[0], "yyyy-MM-dd", out var from)
            || !DateOnly.TryParseExact(r[1], "yyyy-MM-dd", out var to) || from > to))
            throw new ArgumentException("Tarih aralıkları geçersiz.");
        return ranges;
    }

    /// <summary>
    /// Returns null when the operator is none of these three, which tells the caller to apply the
    /// ordinary comparisons.
    /// </summary>
    public static bool? MatchSpecial(object? value, GridFilter filter)
    {
        if (filter.Operator == "checkState")
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // A null or empty value gives "empty". "True", "true", "1" or "Evet" gives "true", so
            // a boolean true or the integer 1 both count as "true". Any other text gives "false",
            // and the result is compared with the filter value.
            var state = value is null || text == "" ? "empty"
                : text is "True" or "true" or "1" or "Evet" ? "true" : "false";
            return state == filter.Value;
        }
        if (filter.Operator == "textValues")
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Culture-aware equality ignoring case, so a row passes if it equals any one of the
            // chosen values.
            return TextValues(filter.Value).Any(choice => TextComparison.Compare(text, choice, CompareOptions.IgnoreCase) == 0);
        }
        if (filter.Operator != "dateRanges") return null;
        // A value that does not parse as a date fails the filter outright.
        if (!DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return false;
        // Zero-padded year-month-day text sorts in the same order as the dates, so ordinal string
        // comparison against the inclusive range bounds is enough.
        var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return DateRanges(filter.Value).Any(r => string.CompareOrdinal(day, r[0]) >= 0 && string.CompareOrdinal(day, r[1]) <= 0);
    }

    public static IReadOnlyList<GridFilter> Parse(string? json) => Parse(json, Fields);

    public static IReadOnlyList<GridFilter> Parse(string? json, IReadOnlyDictionary<string, string> fields)
    {
        // Null, empty or whitespace input means no filters.
        if (string.IsNullOrWhiteSpace(json)) return [];
        if (json.Length > 8000) throw new ArgumentException("Grid filtreleri çok uzun.");
        GridFilter[] filters;
        // Web defaults bind camelCase JSON names such as "field" and "operator" without regard to
        // case.
        try { filters = JsonSerializer.Deserialize<GridFilter[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []; }
        catch (JsonException) { throw new ArgumentException("Grid filtreleri geçersiz."); }
        if (filters.Length > 20) throw new ArgumentException("En fazla 20 sütun filtresi uygulanabilir.");

        foreach (var f in filters)
        {
            // An unknown field or a null value rejects the whole list. Value length is capped at
            // 2000 for dateRanges, 8000 for textValues and 100 otherwise.
            if (f is null || !fields.TryGetValue(f.Field ?? "", out var type) || f.Value is null
                || f.Value.Length > (f.Operator is "dateRanges" ? 2000 : f.Operator is "textValues" ? 8000 : 100))
                throw new ArgumentException("Grid filtre alanı geçersiz.");
            // The special operators are accepted only on text fields, and their payload is fully
            // validated here.
            if (f.Operator is "textValues" && type == "text") { TextValues(f.Value); continue; }
            if (f.Operator is "dateRanges" && type == "text") { DateRanges(f.Value); continue; }
            // A checkState value other than true, false or empty falls through to the next check,
            // which rejects it.
            if (f.Operator is "checkState" && type == "text" && f.Value is "true" or "false" or "empty") continue;
            // Accepts empty and notEmpty on any field, and eq and neq on both types. contains,
            // startsWith and endsWith are allowed only on text, and gt through lte only on number.
            // A number field also needs an invariant decimal such as "-10.5". Any other
            // combination throws, including a special operator on a number field.
            if (f.Operator is not ("empty" or "notEmpty")
                && (f.Operator is not ("eq" or "neq") && (type != "text" || f.Operator is not ("contains" or "startsWith" or "endsWith"))
                    && (type != "number" || f.Operator is not ("gt" or "gte" or "lt" or "lte")))
                || (f.Operator is not ("empty" or "notEmpty") && type == "number"
                    && !decimal.TryParse(f.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _)))
                throw new ArgumentException("Grid filtre işlemi veya sayısal değer geçersiz.");
        }
        return filters;
    }
}

public static class GridRecordQuery
{
    public static IReadOnlyList<Dictionary<string, object?>> Apply(
        IEnumerable<Dictionary<string, object?>> rows, IReadOnlyDictionary<string, string> fields,
        string? sort, bool descending, string? search, string? json)
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        if (search?.Length > 100 || !string.IsNullOrEmpty(sort) && !fields.ContainsKey(sort)) throw new ArgumentException("Grid sırası veya araması geçersiz.");
        // Each Where captures its own f, because a foreach variable is per iteration. Rows are
        // filtered lazily until ToArray runs.
        foreach (var f in GridFilters.Parse(json, fields))
            rows = rows.Where(row =>
            {
                var value = row.GetValueOrDefault(f.Field);
                var special = GridFilters.MatchSpecial(value, f);
                if (special.HasValue) return special.Value;
                var text = Text(value);
                if (f.Operator == "empty") return text.Length == 0;
                if (f.Operator == "notEmpty") return text.Length > 0;
                // After the emptiness checks, a missing number never satisfies a comparison.
                if (value == null && fields[f.Field] == "number")
                    return false;
                // For example, number filter gt "10.5" on a value of 12 gives cmp 1, so the row
                // passes.
                int cmp = fields[f.Field] == "number"
                    ? Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(f.Value, CultureInfo.InvariantCulture))
                    : culture.CompareInfo.Compare(text, f.Value, CompareOptions.IgnoreCase);
                return f.Operator switch
                {
                    "eq" => cmp == 0, "neq" => cmp != 0, "gt" => cmp > 0, "gte" => cmp >= 0,
                    "lt" => cmp < 0, "lte" => cmp <= 0,
                    "contains" => culture.CompareInfo.IndexOf(text, f.Value, CompareOptions.IgnoreCase) >= 0,
                    "startsWith" => culture.CompareInfo.IsPrefix(text, f.Value, CompareOptions.IgnoreCase),
                    "endsWith" => culture.CompareInfo.IsSuffix(text, f.Value, CompareOptions.IgnoreCase),
                    _ => false
                };
            });

        if (!string.IsNullOrWhiteSpace(search))
            rows = rows.Where(r => fields.Keys.Any(key => culture.CompareInfo.IndexOf(Text(r.GetValueOrDefault(key)), search, CompareOptions.IgnoreCase) >= 0));
        if (!string.IsNullOrEmpty(sort))
        {
            var comparer = Comparer<Dictionary<string, object?>>.Create((a, b) =>
            {
                var av = a.GetValueOrDefault(sort); var bv = b.GetValueOrDefault(sort);
                // Nulls sort before any value in ascending order and after every value when
                // descending.
                if (av is null) return bv is null ? 0 : -1;
                if (bv is null) return 1;
                return fields[sort] == "number"
                    ? Convert.ToDecimal(av).CompareTo(Convert.ToDecimal(bv))
                    : culture.CompareInfo.Compare(Text(av), Text(bv), CompareOptions.IgnoreCase);
            });
            rows = descending ? rows.OrderByDescending(r => r, comparer) : rows.OrderBy(r => r, comparer);
        }
        // Materializes the result, so filtering, search and sorting all run here.
        return rows.ToArray();
    }

    /// <summary>
    /// Dates are shown as yyyy-MM-dd, so contains, startsWith and search match that form.
    /// </summary>
    internal static string Text(object? v) => v is DateTime dt
        ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// Describes one grid column by its field key, title, type and whether it is visible.
/// </summary>
public sealed record HksColumn(string Field, string Title, string Type, bool Visible);
