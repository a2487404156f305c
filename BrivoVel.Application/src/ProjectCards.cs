/*
 * Turns raw JSON field maps for project cards and their stages into typed values, checks required
 * fields and decodes stored HTML bytes into text. Values picks a fixed list of keys depending on
 * stage mode and converts each one by its group; Validate and StateText then read or check the
 * converted results. Text is the shared reader that both Validate and callers use to look up a
 * converted value as a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrivoVel.Application;

/// <summary>
/// Values holds the raw card fields that ProjectCards.Values converts, and Stages holds one entry
/// per stage, each converted separately in stage mode.
/// </summary>
public sealed record ProjectWrite(int Id, string Version, string Scope, Dictionary<string, JsonElement> Values, ProjectStageWrite[] Stages);
public sealed record ProjectStageWrite(int Id, Dictionary<string, JsonElement> Values);
public sealed record ProjectCommand(int Id, string Version, string Scope);

public static class ProjectCards
{
    public const string Program = "21-1-001";

    /// <summary>
    /// Only keys named in these arrays are copied by Values, and any other incoming key is dropped
    /// without error.
    /// </summary>
    public static readonly string[] TextFields = [
        "Kodu", "Adi", "Ozelkod", "BolumKodu", "DetayliTextNote", "InsaatAda", "InsaatParsel", "InsaatSehir", "InsaatIlce", "InsaatMahalle", "InsaatSirket", "InsaatUlke" ];
    public static readonly string[] DateFields = ["BaslamaTarihi", "BitirmeTarihi"];
    public static readonly string[] MoneyFields = ["HarcamaButcesi", "KazancButcesi"];
    public static readonly string[] StageText = ["Aciklama", "Konu", "DurumYazi"];
    public static readonly string[] StageDates = ["PlanlananBaslangic", "PlanlananBitis", "GercekBaslangic", "GercekBitis"];
    public static readonly string[] StageFlags = ["Tamamlandi", "Kapandi"];

    public static string Html(byte[] bytes)
    {
        // A UTF-16 byte order mark (FF FE or FE FF) or a UTF-8 one (EF BB BF) decides the
        // decoding, and the StreamReader, told to detect marks, switches to the encoding the mark
        // names.
        if (bytes.Length >= 2 && ((bytes[0] == 255 && bytes[1] == 254) || (bytes[0] == 254 && bytes[1] == 255)) || bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191)
        {
            using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
        // With no mark, only the first 4096 bytes are scanned as ASCII for a charset= declaration,
        // quoted or not.
        var prefix = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        var match = Regex.Match(prefix, "charset\\s*=\\s*[\"']?([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            try
            {
                // Registering the code pages provider lets legacy code page names resolve; an
                // unknown name throws ArgumentException, which falls through to UTF-8.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(match.Groups[1].Value).GetString(bytes);
            }
            catch (ArgumentException)
            {
            }
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public static Dictionary<string, object?> Values(Dictionary<string, JsonElement> input, bool stage = false)
    {
        var output = new Dictionary<string, object?>();
        // A key absent from input stays absent from output, while an explicit JSON null is stored
        // as null.
        foreach (var key in stage ? StageText : TextFields)
        {
            if (input.TryGetValue(key, out var value))
                output[key] = value.ValueKind == JsonValueKind.Null ? null : value.GetString();
        }
        foreach (var key in stage ? StageDates : DateFields)
        {
            if (input.TryGetValue(key, out var value))
                output[key] = value.ValueKind == JsonValueKind.Null || value.GetString() == "" ? null : DateTime.Parse(value.GetString()!, CultureInfo.InvariantCulture);
        }
        if (stage)
        {
            foreach (var key in StageFlags)
            {
                if (input.TryGetValue(key, out var value))
                    output[key] = value.ValueKind == JsonValueKind.Null ? null : value.GetBoolean();
            }
            // Stage mode returns here, so money, Durumu and DetayliHtmlNot are never read for
            // stages.
            return output;
        }
        foreach (var key in MoneyFields)
        {
            if (!input.TryGetValue(key, out var value)) continue;
            // Both the string "1234.50" and the number 1234.50 give 1234.50m, because a number's
            // raw JSON text is parsed the same way.
            output[key] = value.ValueKind == JsonValueKind.Null ? null : decimal.Parse(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), CultureInfo.InvariantCulture);
        }
        if (input.TryGetValue("Durumu", out var state))
            output["Durumu"] = state.ValueKind == JsonValueKind.Null ? null : state.GetInt32();
        if (input.TryGetValue("DetayliHtmlNot", out var html))
            output["DetayliHtmlNot"] = html.ValueKind == JsonValueKind.Null ? null : Encoding.UTF8.GetBytes(html.GetString()!);
        return output;
    }

    public static string? Text(IReadOnlyDictionary<string, object?> values, string key)
    {
        return values.TryGetValue(key, out var value) ? Convert.ToString(value) : null;
    }

    public static void Validate(IReadOnlyDictionary<string, object?> values)
    {
        // Kodu is checked first, so when both fields are missing only its error is raised; a
        // missing or null value fails through IsNullOrEmpty.
        if (string.IsNullOrEmpty(Text(values, "Kodu"))) throw new CardRuleException("Proje Kodu Boş Olamaz", 400, null);
        if (string.IsNullOrEmpty(Text(values, "BolumKodu"))) throw new CardRuleException("Şb/Bölüm seçimi yapılmamıştır.", 400, null);
    }

    /// <summary>
    /// Only states 0, 1 and 2 have text, and any other number throws with status 400.
    /// </summary>
    public static string StateText(int state) => state switch
    {
        0 => "0-Devam Ediyor.",
        1 => "1-Tamamlandı Kapandı.",
        2 => "2-Askıya Alındı.",
        _ => throw new CardRuleException("Desteklenen bir proje durumu seçin.", 400, null),
    };
}
