/*
 * Validates and normalizes personnel form values before they are saved, choosing the rules by a
 * program code, and builds a per-month leave summary for one year. NormalizeTime turns loose time
 * input into "HH:mm", and both ShiftHours and Normalize rely on it. Normalize edits the given
 * dictionary in place and stops at the first broken rule with an ArgumentException carrying a
 * user-facing message. AnnualLeave groups leave rows by person and leave type, spreads each row's
 * day count evenly over its calendar days, and returns one row per group with Ay1..Ay12 and
 * Toplam.
 */
using System.Globalization;
namespace BrivoVel.Application;

public static class PersonnelWorkspaceRules
{
    public static string NormalizeTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Dots count as separators, so "08.30" is read like "08:30".
        var value = text.Trim().Replace('.', ':');
        // Digit-only input is read as hours when it has one or two digits and as HHmm otherwise:
        // "8" becomes "8:00" and "1745" becomes "17:45".
        if (int.TryParse(value, out var raw)) value = value.Length <= 2 ? $"{raw}:00" : $"{raw / 100}:{raw % 100:00}";
        // Negative values and values of a full day or more are rejected, which keeps the result
        // between 00:00 and 23:59.
        if (!TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var parsed) || parsed < TimeSpan.Zero || parsed >= TimeSpan.FromDays(1))
            throw new ArgumentException("Saat formatı HH:mm olmalı (örn: 08:30).");
        // Any seconds in the input are dropped.
        return $"{parsed.Hours:00}:{parsed.Minutes:00}";
    }

    public static decimal ShiftHours(string? start, string? end)
    {
        var s = NormalizeTime(start);
        var e = NormalizeTime(end);
        // A missing start or end gives 0 rather than an error, but unparsable text still throws
        // from NormalizeTime.
        if (s == "" || e == "") return 0;
        var diff = TimeSpan.Parse(e, CultureInfo.InvariantCulture) - TimeSpan.Parse(s, CultureInfo.InvariantCulture);
        // An end earlier than the start counts as crossing midnight: 22:00 to 06:00 gives -16h +
        // 24h = 8 hours.
        if (diff < TimeSpan.Zero) diff += TimeSpan.FromDays(1);
        // The result can be fractional, so 08:00 to 16:30 gives 8.5.
        return (decimal)diff.TotalMinutes / 60m;
    }

    public static void Normalize(string program, Dictionary<string, object?> values)
    {
        // Missing keys and null values are both read as "".
        string Text(string h) => Convert.ToString(values.GetValueOrDefault(h)) ?? "";
        if (program == "7-1-12" && string.IsNullOrWhiteSpace(Text("KalemAdi"))) throw new ArgumentException("Kalem adı boş olan tanım kaydedilemez.");
        // Only keys that are already present are rewritten, so absent time fields stay absent.
        if (program == "7-1-5") foreach (var h in new[] { "BaslangicSaat", "BitisSaat" }) if (values.ContainsKey(h)) values[h] = NormalizeTime(Text(h));
        if (program == "7-1-10")
        {
            // An empty value passes; otherwise only the length is checked, not whether the
            // characters are digits.
            if (Text("VergiNo").Length is not (0 or 10)) throw new ArgumentException("Vergi No 10 haneli olmalıdır.");
            if (Text("TCKimlik").Length is not (0 or 11)) throw new ArgumentException("TC Kimlik No 11 haneli olmalıdır.");
            // Longer text is cut to 20 characters instead of being rejected.
            if (Text("BolgeCMDosyaNo1").Length > 20) values["BolgeCMDosyaNo1"] = Text("BolgeCMDosyaNo1")[..20];
            // Any unrecognized non-empty text maps to 1, and empty text clears the code to null.
            values["TehlikeDerecesi"] = Text("TehlikeDerecesiYazi") switch { "Üst" => 2, "Alt" => 3, "" => null, _ => 1 };
        }
        if (program == "7-1-15")
        {
            if (values.GetValueOrDefault("TatilTarihi") is not DateTime d || string.IsNullOrWhiteSpace(Text("TatilAciklamasi")))
                throw new ArgumentException("Tatil tarihi ve açıklaması boş bırakılamaz.");
            // A missing Yil converts to 0, so it never matches the date's year and the save fails.
            if (Convert.ToInt32(values.GetValueOrDefault("Yil")) != d.Year) throw new ArgumentException("Tatil tarihi seçili yıl içinde olmalıdır.");
            // The time-of-day part is removed before saving.
            values["TatilTarihi"] = d.Date;
        }
        if (program == "7-1-3" && (Convert.ToInt32(values.GetValueOrDefault("Ay")) is < 1 or > 12 || Convert.ToInt32(values.GetValueOrDefault("Yil")) is < 1753 or > 9999))
            throw new ArgumentException("Bordro yılı/ayı geçersiz.");
        if (program == "7-2-4")
        {
            if (Convert.ToInt32(values.GetValueOrDefault("PersonelId")) <= 0)
                throw new ArgumentException("Lütfen geçerli bir personel seçin.");
            if (values.GetValueOrDefault("BaslangicTarihi") is not DateTime start || values.GetValueOrDefault("BitisTarihi") is not DateTime end || start.Date > end.Date)
                throw new ArgumentException("Başlangıç tarihi bitiş tarihinden büyük olamaz.");
            var rawType = Text("IzınTuru").Trim();
            var lower = rawType.ToLowerInvariant();
            // Leave types are matched by substring, both with and without Turkish letters; when
            // the text matches both, it is named as annual leave.
            var annual = lower.Contains("yıllık") || lower.Contains("yillik");
            var report = lower.Contains("rapor") || lower.Contains("hastalık") || lower.Contains("hastalik") || lower.Contains("istirahat");
            if (annual) rawType = "Yıllık İzin"; else if (report) rawType = "Raporlu (İstirahat)"; else if (rawType.Equals("Ücretsiz İzni", StringComparison.CurrentCultureIgnoreCase)) rawType = "Ücretsiz İzin";
            if (rawType == "") throw new ArgumentException("Lütfen izin türü seçin.");
            // The checkbox flags are combined with the text match, so a conflict from either
            // source is caught just below.
            annual = annual || values.GetValueOrDefault("YillikIzin") is true;
            report = report || values.GetValueOrDefault("Raporlu") is true;
            if (annual && report) throw new ArgumentException("Aynı izin kaydı hem raporlu hem yıllık izin olamaz.");
            values["IzınTuru"] = rawType; values["YillikIzin"] = annual; values["Raporlu"] = report; values["BaslangicTarihi"] = start.Date; values["BitisTarihi"] = end.Date;
            // A Gun that is not a positive decimal is recomputed as inclusive days: the 3rd to the
            // 5th gives 3.
            if (values.GetValueOrDefault("Gun") is not decimal gunValue || gunValue <= 0) values["Gun"] = (decimal)(end.Date - start.Date).TotalDays + 1;
        }
    }

    /// <summary>Personel izinlerini aylara dağıtır; çok ay geçen izni her takvim gününü hesaplayarak bölüştürür.</summary>
    public static List<Dictionary<string, object?>> AnnualLeave(IEnumerable<Dictionary<string, object?>> rows, int year)
    {
        if (year is < 1753 or > 9998) throw new ArgumentException("İzin yılı geçersiz.");
        // Group keys are compared case-insensitively under the current culture.
        var byPersonType = new Dictionary<string, (Dictionary<string, object?> Person, decimal[] Months)>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var row in rows)
        {
            // Rows with missing or reversed dates are skipped without any error.
            if (row.GetValueOrDefault("BaslangicTarihi") is not DateTime start || row.GetValueOrDefault("BitisTarihi") is not DateTime finish || finish.Date < start.Date) continue;
            if (start.Year > year || finish.Year < year) continue;
            var totalDays = (int)(finish.Date - start.Date).TotalDays + 1;
            var recordedDays = Convert.ToDecimal(row.GetValueOrDefault("Gun") ?? 0m);
            if (recordedDays <= 0) recordedDays = totalDays;
            // Gun is spread evenly over the calendar days: 31 Jan to 2 Feb with Gun 2 gives 2/3
            // per day, so January gets 0.67 and February 1.33.
            var dailyValue = recordedDays / totalDays;
            var type = Convert.ToString(row.GetValueOrDefault("IzınTuru"))?.Trim();
            if (string.IsNullOrEmpty(type)) type = row.GetValueOrDefault("Raporlu") is true ? "Raporlu (İstirahat)" : (row.GetValueOrDefault("YillikIzin") is true ? "Yıllık İzin" : "Diğer");
            var key = Convert.ToString(row.GetValueOrDefault("PersonelId")) + "|" + type;
            // The first row of a group supplies the code and name; a blank name is shown as
            // "Personel yok".
            if (!byPersonType.TryGetValue(key, out var item)) byPersonType.Add(key, item = (new() { ["PKodu"] = row.GetValueOrDefault("PKodu") ?? "", ["PAdi"] = string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("PAdi"))) ? "Personel yok" : row["PAdi"], ["IzinTuru"] = type }, new decimal[12]));
            // Leave that starts or ends outside the year is clipped to 1 Jan through 31 Dec.
            var first = start.Date < new DateTime(year, 1, 1) ? new DateTime(year, 1, 1) : start.Date;
            var last = finish.Date > new DateTime(year, 12, 31) ? new DateTime(year, 12, 31) : finish.Date;
            for (var day = first; day <= last; day = day.AddDays(1)) item.Months[day.Month - 1] += dailyValue;
        }
        var summary = byPersonType.Values.OrderBy(g => Convert.ToString(g.Person["PAdi"])).ThenBy(g => Convert.ToString(g.Person["IzinTuru"])).ToArray();
        for (var i = 0; i < summary.Length; i++)
        {
            var (person, months) = summary[i];
            // The id is a 1-based sequence taken after sorting by name and then by type.
            person["id"] = i + 1;
            var total = 0m;
            // Each month is rounded before it is added, so Toplam is the sum of the rounded
            // values; zero months become null.
            for (var m = 0; m < 12; m++) { var value = decimal.Round(months[m], 2, MidpointRounding.AwayFromZero); person["Ay" + (m + 1)] = value == 0 ? null : value; total += value; }
            person["Toplam"] = total == 0 ? null : total;
        }
        return summary.Select(g => g.Person).ToList();
    }
}
