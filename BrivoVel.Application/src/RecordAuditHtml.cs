/*
 * Builds a self-contained HTML snapshot of a record's earlier state and decodes stored snapshot
 * bytes back to text. Value formats single values with tr-TR rules, and Create wraps each one in
 * HTML encoding through Cell. Create writes a heading, a table of chosen header fields and a table
 * of chosen line columns. It then adds two collapsible tables that list every header field and
 * every line column except byte arrays. The finished markup is turned into pure ASCII before being
 * encoded as UTF-8. Decode accepts UTF-16LE with a byte-order mark, strict UTF-8, or code page
 * 1254.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace BrivoVel.Application;

public static class RecordAuditHtml
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Decimals show up to 28 fraction digits without trailing zeros, so 12.50m becomes "12,5".
    /// Anything else uses Convert.ToString with the Turkish culture.
    /// </summary>
    public static string Value(object? value) => value switch
    {
        null or DBNull => "—", DateTime v => v.ToString("dd.MM.yyyy HH:mm:ss", Turkish),
        bool v => v ? "Evet" : "Hayır", decimal v => v.ToString("0.############################", Turkish),
        _ => Convert.ToString(value, Turkish) ?? ""
    };
    public static byte[] Create(string title, IReadOnlyDictionary<string, object?> header,
        IReadOnlyList<Dictionary<string, object?>> lines, string company, string actor,
        IReadOnlyList<string>? headerFields = null, IReadOnlyList<string>? detailFields = null, bool turkishN2 = false)
    {
        // All text, labels included, is HTML-encoded. With turkishN2, decimals get grouping and
        // two places, so 1234.5 becomes "1.234,50".
        string Cell(object? v) => WebUtility.HtmlEncode(turkishN2 && v is decimal n ? n.ToString("N2", Turkish) : Value(v));
        var html = new StringBuilder("<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\">" +
            "<title>Kaydın Önceki Hali</title><style>body{font:13px Segoe UI,sans-serif;color:#203449;margin:24px}" +
            "h1{font-size:20px}table{border-collapse:collapse;margin:16px 0;width:100%}th,td{border:1px solid #ccd3dc;" +
            "padding:6px;text-align:left;vertical-align:top;white-space:pre-wrap}th{background:#edf2f8}" +
            "section{overflow:auto}footer{margin-top:20px}</style></head><body>");
        html.Append("<h1>").Append(Cell(title)).Append(" · Kaydın Önceki Hali</h1><p>Şirket: ").Append(Cell(company))
            .Append(" · İşlemi yapan: ").Append(Cell(actor)).Append("</p><h2>Fiş Bilgileri ve Toplamlar</h2><table><tbody>");
        // Fields missing from the header show as "—", because GetValueOrDefault yields null.
        foreach (var f in headerFields ?? ["No", "Tarih", "Cari Hesap Kodu", "Cari Hesap Adı", "BelgeNo", "Aciklama",
                     "Ozelkod", "Brut", "Isk", "Net", "Kdv", "GenelToplam"])
            html.Append("<tr><th>").Append(Cell(f)).Append("</th><td>").Append(Cell(header.GetValueOrDefault(f))).Append("</td></tr>");
        html.Append("</tbody></table><h2>Belge Kalemleri</h2><section><table><thead><tr>");
        // One field list drives both the column headings and every row, which keeps the cells
        // aligned.
        var fields = detailFields ?? ["SiraNo", "Malzeme Kodu", "Malzeme Adı", "Miktar", "Brm", "BrmFiyati", "Brut", "IskTutari", "Net", "KdvOran", "Kdv", "GenelTutar"];
        foreach (var f in fields) html.Append("<th>").Append(Cell(f)).Append("</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var line in lines) { html.Append("<tr>"); foreach (var f in fields) html.Append("<td>").Append(Cell(line.GetValueOrDefault(f))).Append("</td>"); html.Append("</tr>"); }
        html.Append("</tbody></table></section><details><summary>Tüm başlık alanları</summary><table><tbody>");
        // Byte-array values are left out of the all-fields table.
        foreach (var pair in header.Where(p => p.Value is not byte[])) html.Append("<tr><th>").Append(Cell(pair.Key)).Append("</th><td>").Append(Cell(pair.Value)).Append("</td></tr>");
        html.Append("</tbody></table></details><details><summary>Tüm kalem alanları ( ").Append(lines.Count).Append(" )</summary><section><table><thead><tr>");
        // Takes the union of keys across all lines with case-insensitive de-duplication, keeping
        // the first spelling seen. A key is dropped if any line holds a byte array under it.
        var columns = lines.SelectMany(l => l.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Where(k => lines.All(l => l.GetValueOrDefault(k) is not byte[])).ToArray();
        foreach (var key in columns) html.Append("<th>").Append(Cell(key)).Append("</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var line in lines) { html.Append("<tr>"); foreach (var key in columns) html.Append("<td>").Append(Cell(line.GetValueOrDefault(key))).Append("</td>"); html.Append("</tr>"); }
        html.Append("</tbody></table></section></details><footer>Değişiklik öncesindeki kalıcı ERP kaydı · Web App</footer></body></html>");
        // Bounded legacy viewers may decode the UTF-8 bytes as one-byte code page 1254.
        // ASCII remains exact; every other Unicode scalar becomes an unambiguous HTML
        // reference rather than corrupted Turkish text or surrogate pairs.
        var compatible = new StringBuilder();
        // For example, 'ş' (U+015F) becomes "&#351;". The output is pure ASCII, so UTF-8 and 1254
        // decode it identically.
        foreach (var rune in html.ToString().EnumerateRunes())
            compatible.Append(rune.Value <= 127 ? rune.ToString() : "&#" + rune.Value.ToString(CultureInfo.InvariantCulture) + ";");
        return Encoding.UTF8.GetBytes(compatible.ToString());
    }

    /// <summary>
    /// Detects the FF FE byte-order mark and decodes the rest as UTF-16 little-endian.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        try
        {
            // A strict decoder throws on invalid bytes instead of substituting characters, which
            // triggers the 1254 fallback. A leading BOM character is trimmed.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // The provider must be registered before code page 1254 can be obtained; registration
            // repeats on each fallback.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1254).GetString(bytes);
        }
    }
}
