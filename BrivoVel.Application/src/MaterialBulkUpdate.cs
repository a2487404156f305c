/*
 * Describes and checks bulk material save requests. Columns lists each editable field with its
 * kind, and Validate uses it to check the request shape and every submitted value. Number parses
 * the numeric cells. Cost picks a single currency cost out of one row's values. Target and Special
 * classify column keys for callers.
 */
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application;

public sealed record MaterialBulkRow(int Id, string Version, Dictionary<string, string> Values);
public sealed record MaterialBulkSave(string Scope, MaterialBulkRow[] Changes);

public static class MaterialBulkUpdate
{
    public static readonly int[] Types = [0, 1, 2, 3, 4, 7, 8, 9, 10];

    /// <summary>
    /// Validate looks up each submitted key here by Field. A "number" column is checked with
    /// Number, and any other column is length-limited.
    /// </summary>
    public static readonly MaterialBulkColumn[] Columns = [
        new("Kodu", "Malzeme Kodu", "text"),
        new("Adi", "Malzeme Adı", "text"),
        new("Kategorikodu", "Kategori", "text"),
        new("Kdv", "KDV", "number"),
        new("AlisKdv", "Alış KDV", "number"),
        new("Fiyat", "Fiyat (Genel Dinamik)", "number"),
        new("FiyatS1", "FiyatS1 (Sabit Satış)", "number"),
        new("FiyatA1", "FiyatA1 (Sabit Alış)", "number"),
        new("MuhasebeHesapAlis", "Muhasebe Hesabı Alış", "text"),
        new("MuhasebeHesapSatis", "Muhasebe Hesabı Satış", "text"),
        new("DovizliMaliyetTry", "Dövizli Maliyet TRY", "number"),
        new("DovizliMaliyetEur", "Dövizli Maliyet EUR", "number"),
        new("DovizliMaliyetUsd", "Dövizli Maliyet USD", "number"),
        new("MuhasebeHesapAlisKdv", "Muhasebe Hesabı Alış KDV", "text"),
        new("MuhasebeHesapSatisKdv", "Muhasebe Hesabı Satış KDV", "text"),
        new("MuhasebeHesapSatisIade", "Muhasebe Hesabı Satış İade", "text"),
        new("MuhasebeHesapAlimIade", "Muhasebe Hesabı Alım İade", "text"),
        new("MuhasebeHesapSatisIadeKdv", "Muhasebe Hesabı Satış İade KDV", "text"),
        new("MuhasebeHesapAlimIadeKdv", "Muhasebe Hesabı Alım İade KDV", "text"),
        new("NetKg", "Net Kg", "number", true),
        new("BrutKg", "Brüt Kg", "number", true),
        new("Hacim", "Hacim", "number", true),
        new("AltKategorikodu", "Alt Kategori", "text"),
        new("Marka", "Marka", "text")
    ];

    /// <summary>
    /// Renames only the three weight and volume columns to their first-unit card fields, so "NetKg"
    /// becomes "Brm1NetKg". Every other key passes through unchanged.
    /// </summary>
    public static string Target(string key) => key switch { "NetKg" => "Brm1NetKg", "BrutKg" => "Brm1BrutKg", "Hacim" => "Brm1Hacim", _ => key };

    public static bool Special(string key) => key is "Fiyat" or "DovizliMaliyetTry" or "DovizliMaliyetEur" or "DovizliMaliyetUsd";

    public static void Validate(MaterialBulkSave input)
    {
        // Rejects the whole request if the scope or any row version is not exactly 64 characters
        // long. It also rejects an empty change list, a row with a non-positive id or no values,
        // and duplicate ids; for example, ids 5 and 5 give 1 distinct id for 2 rows.
        if (input.Scope?.Length != 64
            || input.Changes is not { Length: > 0 }
            || input.Changes.Any(r => r.Id <= 0 || r.Version?.Length != 64 || r.Values is not { Count: > 0 })
            || input.Changes.Select(r => r.Id).Distinct().Count() != input.Changes.Length)
            throw new CardRuleException("Toplu malzeme kayıt isteği geçersiz.");

        foreach (var pair in input.Changes.SelectMany(r => r.Values))
        {
            // A key that matches no column throws, so a request can only touch fields listed in
            // Columns.
            var column = Columns.SingleOrDefault(c => c.Field == pair.Key) ?? throw new CardRuleException("Toplu güncelleme alanı geçersiz: " + pair.Key);
            // The parsed result is discarded; only the exception on bad input matters here. A null
            // text value passes the length check.
            if (column.Kind == "number") Number(pair.Value);
            else if (pair.Value?.Length > 4000) throw new CardRuleException(column.Title + " çok uzun.");
        }
    }

    /// <summary>
    /// Null or empty text counts as 0. Only an optional sign and a "." decimal point are accepted,
    /// so "-1.5" parses, while "1,5", "1e3" and " 2" throw.
    /// </summary>
    public static decimal Number(string value) =>
        string.IsNullOrEmpty(value) ? 0M
        : decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? number : throw new CardRuleException("Geçerli bir sayısal değer girin.");

    /// <summary>
    /// Returns null when no cost key holds a positive amount. Empty or zero values are skipped, but
    /// unparsable text throws.
    /// </summary>
    public static (int CurrencyType, decimal Value)? Cost(IReadOnlyDictionary<string, string> values)
    {
        (int CurrencyType, decimal Value)? result = null;
        // Keys are checked in this order and a later positive match overwrites an earlier one. If
        // both EUR 5 and USD 7 are present, the result is (2, 7).
        foreach (var (key, type) in new[] { ("DovizliMaliyetTry", 1), ("DovizliMaliyetEur", 3), ("DovizliMaliyetUsd", 2) })
            if (values.TryGetValue(key, out var text) && Number(text) > 0) result = (type, Number(text));

        return result;
    }
}
