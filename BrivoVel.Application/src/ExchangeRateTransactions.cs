/*
 * Validates exchange-rate input: Day accepts only a midnight date in years 1950 to 9998 and clears
 * its kind, while Value parses an optional invariant-culture rate and rejects any text that
 * decimal parsing would round.
 */
namespace BrivoVel.Application;

public sealed record ExchangeRateImport(DateTime Date, bool Overwrite, string? CompanyScope);
public sealed record ExchangeRateDelete(DateTime Date, string Version, int Id);
public static class ExchangeRateRules
{
    public static DateTime Day(DateTime date)
    {
        if (date.TimeOfDay != TimeSpan.Zero || date.Year < 1950 || date.Year > 9998) throw new ArgumentException("Geçerli bir kur yayın tarihi seçin.");
        return DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
    }

    public static decimal? Value(string? text)
    {
        // Blank text means no rate is given, not a zero rate.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
            throw new ArgumentException("Kur sıfır veya pozitif bir ondalık sayı olmalıdır.");
        // Comparing normalized digits catches silent rounding: "1.50" and 1.50m both give "1.5",
        // but a fraction too long for decimal parses shorter and fails.
        if (Sig(text.Trim()) != Sig(v.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            throw new ArgumentException("Kur ondalık hassasiyeti desteklenen sınırı aşıyor; değer yuvarlanmadı.");
        return v;
    }

    /// <summary>
    /// Trims leading whole zeros and trailing fraction zeros, so "007.200" becomes "7.2" and ".5"
    /// becomes "0.5".
    /// </summary>
    internal static string Sig(string input)
    {
        var parts = input.Split('.');
        var whole = parts[0].TrimStart('0');
        if (whole.Length == 0) whole = "0";
        var fraction = parts.Length > 1 ? parts[1].TrimEnd('0') : "";
        return whole + (fraction.Length == 0 ? "" : "." + fraction);
    }
}
