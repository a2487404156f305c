/*
 * Splits import text into lines and turns each into a LiperImportLine with its 1-based number, the
 * raw text, the first five characters, the parsed date, the hour-and-minute text and a flag for
 * hours after 12. A line that is too short or has an invalid date gets an error message in place
 * of a date. Input that is too large, has too many lines or is empty throws instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrivoVel.Application;

public static class LiperImportRules
{
    public static IReadOnlyList<LiperImportLine> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > 2097152) throw new ArgumentException("Aktarım dosyası 2 MB sınırını aşıyor.");
        var lines = new List<LiperImportLine>();
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Numbering counts every line, rejected ones included, so the 10,001st line throws.
            var number = lines.Count + 1;
            if (number > 10000) throw new ArgumentException("Aktarım dosyası 10.000 satır sınırını aşıyor.");
            if (line.Length < 22) { lines.Add(new(number, line, "", null, "", false, "Satır en az 22 karakter olmalıdır.")); continue; }
            var account = line[..5];
            // Characters 5, 10, 13 and 16 are skipped as separators, and year, month and day are
            // joined into eight digits for the yyyyMMdd parse.
            var dateText = line[6..10] + line[11..13] + line[14..16];
            var hourText = line[17..19];
            var clock = hourText + ":" + line[20..22];
            // An unparsable hour counts as 0, so the after-12 flag is false, while the clock text
            // keeps the raw characters.
            var hour = int.TryParse(hourText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHour) ? parsedHour : 0;
            if (!DateTime.TryParseExact(dateText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) { lines.Add(new(number, line, account, null, clock, hour > 12, "Geçersiz tarih; satır aktarılmayacak.")); continue; }
            lines.Add(new(number, line, account, date, clock, hour > 12, null));
        }
        return lines.Count == 0 ? throw new ArgumentException("Aktarım dosyası boş.") : lines;
    }
}
