namespace BrivoVel.Application;

public sealed record UpdateVersionDecision(bool Allowed, string Reason, DateOnly? VersionUpdateEnd);

public sealed class AutomaticUpdateVersionDeniedException(string message) : Exception(message);

/// <summary>
/// Otomatik update'in sürüm politikası. “Versiyon Güncelleme Sonu” tarihi doğrulanamazsa,
/// bu tarih geçmişse, paketin yayın tarihi bu tarihten sonraysa ya da istenen bakım aralığı
/// bu tarihten sonra bitiyorsa update başlatılmaz. Günler Türkiye saatine göre değerlendirilir.
/// </summary>
public static class AutomaticUpdateVersionRights
{
    /// <summary>
    /// Sürüm güncelleme hakkına göre karar verir. <paramref name="end"/> boşsa güncelleme
    /// başlatılmaz. <paramref name="release"/> paketin yayın tarihidir. <paramref name="requiredWindow"/>
    /// pozitifse bakımın bittiği gün de <paramref name="end"/> tarihini aşmamalıdır.
    /// </summary>
    public static UpdateVersionDecision Evaluate(DateOnly? end, DateTimeOffset now, DateTimeOffset release, TimeSpan requiredWindow = default)
    {
        // A missing end date refuses the update without throwing.
        if (end is null)
        {
            return new UpdateVersionDecision(
                false,
                "Versiyon Güncelleme Sonu doğrulanamadı; güncelleme başlatılmadı.",
                null);
        }

        // Throws if the host cannot resolve this time zone id.
        var turkeyTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        // Days are taken in Turkey time. At UTC+3, 22:30 UTC is already 01:30 the next day.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, turkeyTimeZone).DateTime);
        // The end date is inclusive, so the update is still allowed on that day.
        if (today > end.Value)
        {
            return new UpdateVersionDecision(
                false,
                $"Versiyon güncelleme süresi {end.Value:dd.MM.yyyy} tarihinde dolmuş; güncelleme yapılmaz.",
                end);
        }

        var releaseDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(release, turkeyTimeZone).DateTime);
        if (releaseDay > end.Value)
        {
            return new UpdateVersionDecision(
                false,
                "Paketin yayın tarihi Versiyon Güncelleme Sonu tarihinden sonra; bu sürüm kurulamaz.",
                end);
        }

        var maintenanceEnd = TimeZoneInfo.ConvertTime(now + requiredWindow, turkeyTimeZone);
        // Skipped when the window is zero, the default. For example, end 10.05, now 23:00 local
        // and 2 hours ends on 11.05, so it is refused.
        if (requiredWindow > TimeSpan.Zero && DateOnly.FromDateTime(maintenanceEnd.DateTime) > end.Value)
        {
            return new UpdateVersionDecision(
                false,
                "Versiyon güncelleme süresi bitmeden yeterli bakım aralığı kalmadı.",
                end);
        }

        return new UpdateVersionDecision(true, "Versiyon güncelleme süresi geçerli.", end);
    }
}
