/*
 * Builds one-line audit text from labelled values formatted in Turkish culture, and joins a
 * record's code and name into a label.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Insan okunur is denetim satirlari.</summary>
public static class BusinessAuditText
{
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static string Fields(params (string Label, object? Value)[] fields)
    {
        var parts = new List<string>();
        foreach (var (label, value) in fields)
        {
            // For example, 1234.5m becomes "1.234,50" and dates become dd.MM.yyyy. Other values
            // are trimmed strings, and blank ones are skipped.
            var raw = value switch
            {
                DateTime date => date.ToString("dd.MM.yyyy", Turkish),
                decimal amount => amount.ToString("N2", Turkish),
                _ => Convert.ToString(value, Turkish)?.Trim(),
            };
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Line breaks and tabs become spaces so each entry stays on one line.
            raw = raw.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            if (label == "Açıklama" && raw.Length > 240)
                raw = raw[..240] + "…";
            parts.Add(label + ": " + raw);
        }
        return string.Join(" · ", parts);
    }

    public static string? RecordName(object? code, object? name)
    {
        var text = string.Join(" / ", new[] { Convert.ToString(code)?.Trim(), Convert.ToString(name)?.Trim() }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        // Blank parts are skipped, so code "A1" with a blank name gives "A1", and two blanks give
        // null.
        return text.Length == 0 ? null : text;
    }
}
