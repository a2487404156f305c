/*
 * Turns text typed for function parameters into typed values. Name builds an identifier by
 * replacing spaces and some Turkish letters and dropping a few symbols. TryDate accepts keywords
 * relative to today, many fixed formats, and spreadsheet serial numbers. Value picks a parser by
 * the .NET type name and throws when the text does not fit.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class ExcelFunctionRules
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "d.M.yyyy", "dd.MM.yyyy", "d.MM.yyyy", "dd.M.yyyy", "d.M.yy", "dd.MM.yy", "d.M.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy HH:mm", "dd.MM.yyyy HH:mm", "d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "dd-MM-yyyy", "yyyyMMdd"];
    public static string Name(string value) => value.Replace(' ', '_').Replace('Ş', 'S').Replace('ş', 's').Replace('Ö', 'O').Replace('ö', 'o').Replace('Ç', 'C').Replace('ç', 'c').Replace("/", "").Replace("'", "").Replace("!", "").Replace("-", "").Replace("*", "");
    public static bool TryDate(string value, DateTime today, out DateTime date)
    {
        today = today.Date;
        // (DayOfWeek + 6) % 7 counts days since Monday. A Wednesday gives 9 % 7 = 2, so week is
        // that Monday.
        var week = today.AddDays(-((int)today.DayOfWeek + 6) % 7);
        var month = new DateTime(today.Year, today.Month, 1);
        // Month 5 gives (4 % 3) = 1, so the quarter starts on April 1.
        var quarter = month.AddMonths(-((today.Month - 1) % 3));
        var year = new DateTime(today.Year, 1, 1);
        var text = value.Trim();
        date = text.ToUpperInvariant() switch { "B" => today, "D" => today.AddDays(-1), "Y" => today.AddDays(1), "H1" => week, "H2" => week.AddDays(6), "A1" => month, "A2" => month.AddMonths(1).AddDays(-1), "Q1" => quarter, "Q2" => quarter.AddMonths(3).AddDays(-1), "Y1" => year, "Y2" => year.AddYears(1).AddDays(-1), "BA1" => month.AddMonths(-1), "BA2" => month.AddDays(-1), _ => default };
        // Every keyword produces a non-default date, so only unknown text falls through to
        // parsing.
        if (date != default) return true;
        if (DateTime.TryParseExact(text, DateFormats, Turkish, DateTimeStyles.None, out date) || DateTime.TryParseExact(text, DateFormats, Invariant, DateTimeStyles.None, out date) || DateTime.TryParse(text, Turkish, DateTimeStyles.None, out date)) return true;
        // Numbers are read as OLE Automation date serials. The time part is dropped, and the
        // result is accepted only for years 1900 to 2100.
        if ((double.TryParse(text, NumberStyles.Any, Invariant, out var oa) || double.TryParse(text, NumberStyles.Any, Turkish, out oa)) && oa is >= 1 and < 2958466) { date = DateTime.FromOADate(oa).Date; return date.Year is >= 1900 and <= 2100; }
        return false;
    }
    public static object? Value(string type, string? input, DateTime today)
    {
        var value = input ?? "";
        // Failed always throws. It is typed object? so it can stand in the switch arms.
        object? Failed() => throw new ArgumentException("Fonksiyon parametresinin değeri seçilen veri tipine uygun değil.");
        return type switch
        {
            "System.DateTime" => TryDate(value, today, out var d) ? d.Date : Failed(),
            "System.Int32" => int.TryParse(value, NumberStyles.Integer, Turkish, out var n) ? n : Failed(),
            "System.Decimal" => decimal.TryParse(value, NumberStyles.Number, Turkish, out var n) ? n : Failed(),
            "System.Double" => double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, Turkish, out var n) && double.IsFinite(n) ? n : Failed(),
            _ => value
        };
    }
}
