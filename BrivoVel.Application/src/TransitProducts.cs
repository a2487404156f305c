/*
 * Prepares transit product data in three ways: Build flattens order lines into newline-joined
 * display strings, Matches filters rows by free text, and Parse validates an edit and converts it
 * into column values. Fields is the whitelist Parse checks against, and each entry ties an input
 * key to a column and to a kind that selects decimal, date or text conversion. Parsed input uses
 * the invariant culture, while Money formats output in tr-TR.
 */
using System.Globalization;
namespace BrivoVel.Application;
public sealed record TransitProductField(string Key, string Column, string Kind = "text");
public sealed record TransitProductLine(string? Material, decimal? ForeignPrice, decimal? Price,
    decimal? NetKg, decimal? GrossKg, string? Description);
public sealed record TransitProductRow(int Id, string Version, Dictionary<string, string> Values);
public sealed record TransitProductWrite(string Scope, TransitProductRow[] Rows);
public static class TransitProducts
{
    public const string Program = "22-2-8";
    public static readonly TransitProductField[] Fields =
    [
        new("ResCode", "ResCode"), new("Opsiyon", "Opsiyon"), new("KonteynerTipi", "KonteynerTipi"),
        new("KonteynerMiktari", "KonteynerMiktari", "decimal"), new("KapBilgisi", "KapBilgisi"),
        new("OzellikBelgesi", "OzellikBelgesi"), new("NavlunTutar", "NavlunTutar", "decimal"),
        new("GemiUcakAdi", "GemiUcakAdi"), new("YolaCikisYeri", "YolaCikisYeri"), new("VarisYeri", "VarisYeri"),
        new("VarisTarihi", "VarisTarihi", "date"), new("GenelAciklama", "Aciklama1")
    ];
    public static Dictionary<string, string> Build(IReadOnlyList<TransitProductLine> lines) => new()
    {
        ["MalzemeAdi"] = string.Join('\n', lines.Select(line => line.Material ?? "")),
        ["SiparisFiyat"] = string.Join('\n', lines.Select(line => Money(line.ForeignPrice is { } and not 0 ? line.ForeignPrice : line.Price))),
        ["MiktarNetKg"] = string.Join('\n', lines.Select(line => Money(line.NetKg))),
        ["MiktarBrutKg"] = string.Join('\n', lines.Select(line => Money(line.GrossKg))),
        ["SatirAciklama"] = string.Join('\n', lines.Select(line => line.Description ?? ""))
    };
    public static bool Matches(IReadOnlyDictionary<string, object?> row, string? search)
    {
        var text = search?.Trim();
        // A null or blank search matches every row. Otherwise a row matches when any listed key's
        // value contains the trimmed text, ignoring case, and an absent key never matches.
        return string.IsNullOrEmpty(text) || new[] { "SiparisNo", "SiparisBelgeNo", "Cari", "MalzemeAdi",
            "GemiUcakAdi", "IthalatNo", "ResCode", "Opsiyon" }.Any(k =>
            Convert.ToString(row.GetValueOrDefault(k))?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }
    public static Dictionary<string, object?> Parse(IReadOnlyDictionary<string, string> input)
    {
        // Rejects an empty edit or any key not in Fields, compared case-sensitively, so Single
        // below always finds exactly one field.
        if (input.Count == 0 || input.Keys.Except(Fields.Select(f => f.Key), StringComparer.Ordinal).Any())
            throw new ArgumentException("Yoldaki ürün alanları geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var pair in input)
        {
            var field = Fields.Single(f => f.Key == pair.Key);
            var raw = pair.Value ?? "";
            object? value = raw;
            if (field.Kind == "decimal")
            {
                // A blank value becomes null. Only a sign and a decimal point are accepted, so
                // "-12.5" parses but "1,5" throws.
                if (string.IsNullOrWhiteSpace(raw)) value = null;
                else if (decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n)) value = n;
                else throw new ArgumentException($"{field.Key} geçerli bir sayı olmalıdır.");
            }
            if (field.Kind == "date")
            {
                if (string.IsNullOrWhiteSpace(raw)) value = null;
                else if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var n)) value = n;
                else throw new ArgumentException("Varış tarihi geçersiz.");
            }
            // Values are keyed by Column rather than Key, so GenelAciklama is stored as Aciklama1,
            // and text fields keep the raw string.
            values[field.Column] = value;
        }
        return values;
    }
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Null gives an empty string, so each line keeps its position in the joined columns.
    /// </summary>
    private static string Money(decimal? number) => number?.ToString("N2", Turkish) ?? "";
}
