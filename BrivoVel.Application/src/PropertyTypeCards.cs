/*
 * Parses a JSON map of property card fields into a typed value dictionary, checking each key
 * against fixed field lists and option tables. Parse serves both creation (previous is null) and
 * update. On creation, missing fields get defaults. On update, only the supplied keys appear in
 * the result. Option fields store both the chosen index and its display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Application;

public static class PropertyTypeCards
{
    public const string Program = "14-5-2";
    public static readonly string[] Types = ["Mesken", "İş Yeri"];
    public static readonly string[] Homes = ["Daire", "Villa"];
    public static readonly string[] Rooms = ["1+1", "2+1", "3+1", "4+1", "5+1", "6+1", "7+1", "1+0", "2+0", "8+1", "7+2", "6+2", "5+2"];
    public static readonly string[] DecimalFields = ["BrutM2", "NetM2", "CepheGenisligi", "BordrumM2", "KdvOrani"];
    public static readonly string[] TextFields = ["Kodu", "Adi", "Ozelkod", "Ozellikleri"];

    /// <summary>
    /// Matches the extension case-insensitively. A null name, a name without an extension, or any
    /// unlisted extension yields the fallback type.
    /// </summary>
    public static string DocumentMime(string? name) => Path.GetExtension(name ?? "").ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".xls" => "application/xls",
        ".xlsx" => "application/xlsx",
        ".jpg" => "application/jpg",
        ".png" => "application/png",
        ".doc" => "application/doc",
        ".docx" => "application/docx",
        ".zip" => "application/zip",
        ".rar" => "application/rar",
        _ => "application/diger",
    };

    public static Dictionary<string, object?> Parse(IReadOnlyDictionary<string, JsonElement> input, IReadOnlyDictionary<string, object?>? previous, bool requireCode = true)
    {
        var result = new Dictionary<string, object?>();
        foreach (var (key, value) in input)
        {
            // JSON null becomes an empty string; a non-string value makes GetString throw.
            if (TextFields.Contains(key)) result[key] = value.ValueKind == JsonValueKind.Null ? "" : value.GetString() ?? "";
            else if (DecimalFields.Contains(key)) { if (value.ValueKind != JsonValueKind.Null && !(value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()))) result[key] = decimal.Parse(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture); }
            else if (key == "BodrumVar") result[key] = value.GetBoolean();
            else if (key == "ToplamKatSayisi") { var n = value.GetInt32(); if (n is < 0 or > 100) throw new CardRuleException("Kat Sayısı 0 ile 100 arasında olmalıdır.", 400, null); result[key] = n; }
            else if (key == "DetayliHtmlNot") result[key] = Encoding.UTF8.GetBytes(value.GetString() ?? "");
            else if (key is "Tipi" or "MeskenTipi" or "OdaSayisi")
            {
                var n = value.GetInt32();
                var values = key == "Tipi" ? Types : key == "MeskenTipi" ? Homes : Rooms;
                // -1 means no selection and has empty display text. For example, OdaSayisi 1
                // stores OdaSayisiYazi "2+1".
                if (n < -1 || n >= values.Length)
                {
                    // An out-of-range index is tolerated only when it equals the previously stored
                    // value. In that case nothing is written, so the old value stays.
                    if (previous == null || !Equals(previous.GetValueOrDefault(key), n)) throw new CardRuleException("Desteklenen bir taşınmaz seçeneği seçin.", 400, null);
                }
                else { result[key] = n; result[key + "Yazi"] = n < 0 ? "" : values[n]; }
            }
            else throw new CardRuleException("Taşınmaz alanı geçersiz: " + key, 400, null);
        }

        // Creation defaults; TryAdd keeps any value the input already supplied.
        if (previous == null)
        {
            foreach (var key in TextFields) result.TryAdd(key, "");
            foreach (var key in DecimalFields) result.TryAdd(key, decimal.Zero);
            result.TryAdd("Tipi", 0); result.TryAdd("TipiYazi", Types[0]);
            result.TryAdd("MeskenTipi", -1); result.TryAdd("MeskenTipiYazi", "");
            result.TryAdd("OdaSayisi", -1); result.TryAdd("OdaSayisiYazi", "");
            result.TryAdd("ToplamKatSayisi", 0); result.TryAdd("BodrumVar", false);
        }
        // On update, the code can come from the previous record when the input omits it.
        var code = Convert.ToString(result.GetValueOrDefault("Kodu") ?? previous?.GetValueOrDefault("Kodu"));
        if (requireCode && string.IsNullOrEmpty(code)) throw new CardRuleException("Taşınmaz Kodu Boş Olamaz", 400, null);
        return result;
    }
}
