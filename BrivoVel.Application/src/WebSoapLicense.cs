/*
 * Decides whether the web app may run under a SOAP-checked license, and folds each license service
 * reply into a stored state record. Due says when a new check is needed. Apply validates a reply
 * against its request and returns the next state. Offline is the fallback that only advances
 * attempt times when no usable answer arrived. CanUse judges the stored state against the current
 * license, server and SQL identities and the clock.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public sealed record WebSoapLicenseState(
    string LicenseId, string ServerIdentity, string SqlIdentity, string Status, int UserLimit,
    DateTimeOffset? LastSuccessUtc, DateTimeOffset LastAttemptUtc, DateTimeOffset LastObservedUtc,
    DateTimeOffset? LicenseExpiresUtc, DateTimeOffset? LastServerActiveUtc)
{
    public WebPlatformLisansAyarlari? Settings { get; init; }
    /// <summary>
    /// Overridden so that logging the record prints no identities, times or settings.
    /// </summary>
    public override string ToString() => "Web App SOAP license state (details hidden)";
}

public static class WebSoapLicenseRules
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan OfflineTolerance = TimeSpan.FromDays(7);

    /// <summary>
    /// Besides the status, limit and identity matches, the state is refused if the clock is more
    /// than two minutes behind the last observed or last successful check, or if seven days or more
    /// have passed since the last success. Example: a last success on Monday at 10:00 allows use
    /// until just before 10:00 the next Monday.
    /// </summary>
    public static bool CanUse(WebSoapLicenseState? state, string license, string server, string sql, DateTimeOffset now)
    {
        if (state is null || state.Status != "AKTIF" || state.UserLimit is <= 0 or > 100_000
            || state.LastSuccessUtc is null || state.LicenseId != license || state.ServerIdentity != server
            || state.SqlIdentity != sql
            || now < state.LastObservedUtc.AddMinutes(-2)
            || now < state.LastSuccessUtc.Value.AddMinutes(-2)
            || now >= state.LastSuccessUtc.Value.Add(OfflineTolerance)) return false;
        return state.LicenseExpiresUtc is null || now < state.LicenseExpiresUtc;
    }

    public static bool Due(WebSoapLicenseState? state, DateTimeOffset now) =>
        state is null || now >= state.LastAttemptUtc.Add(CheckInterval);

    /// <summary>
    /// Without prior state the result is BEKLIYOR with no success time, which CanUse refuses.
    /// Otherwise LastSuccessUtc is kept, so the offline tolerance keeps running, and
    /// LastObservedUtc never moves backwards.
    /// </summary>
    public static WebSoapLicenseState Offline(WebSoapLicenseState? old, string license,
        string server, string sql, DateTimeOffset now) => old is null
            ? new(license, server, sql, "BEKLIYOR", 0, null, now, now, null, null)
            : old with { LastAttemptUtc = now, LastObservedUtc = now > old.LastObservedUtc ? now : old.LastObservedUtc };

    public static WebSoapLicenseState Apply(WebSoapLicenseState? old, WebPlatformLisansKontrolIstegi request,
        WebPlatformLisansKontrolSonucu result, DateTimeOffset now)
    {
        // The reply must echo the request number and server identity, and its interval and
        // tolerance must agree with the 15-minute and 7-day values held here.
        if (result.ProtokolSurumu != 1 || result.IstekNo != request.IstekNo
            || result.SunucuKimligi != request.SunucuKimligi || result.KontrolAraligiDakika != 15
            || result.ToleransGun != 7)
            throw new InvalidDataException("Lisans servisi yanıtı sözleşmeyle eşleşmiyor.");
        if (result.Durum == "SERVIS_HATASI")
            return Offline(old, request.LisansAnahtari, request.SunucuKimligi, request.SqlKimligi, now);
        if (result.Durum is not ("AKTIF" or "BANLI" or "PASIF" or "SURESI_DOLDU"
            or "SUNUCU_UYUSMAZLIGI" or "GECERSIZ_ANAHTAR"))
            throw new InvalidDataException("Bilinmeyen lisans durumu.");
        // Once a license is banned, a routine check that reports AKTIF does not lift the ban; only
        // an activation request can.
        if (old?.Status == "BANLI" && !request.Aktivasyon && result.Durum == "AKTIF")
            return Offline(old, request.LisansAnahtari, request.SunucuKimligi, request.SqlKimligi, now);
        // Non-active statuses keep the earlier success and expiry times but set the limit to 0 and
        // leave Settings null, so CanUse fails.
        if (result.Durum != "AKTIF")
            return new(request.LisansAnahtari, request.SunucuKimligi, request.SqlKimligi, result.Durum,
                0, old?.LastSuccessUtc, now, now, old?.LicenseExpiresUtc, old?.LastServerActiveUtc);
        // Server time must be within five minutes of local time and within one minute of the last
        // active time, and every timestamp must be UTC.
        if (result.KullaniciSayisi is < 1 or > 100_000 || result.SonAktifTarihiUtc is null
            || result.SunucuZamaniUtc.Kind != DateTimeKind.Utc
            || result.SonAktifTarihiUtc.Value.Kind != DateTimeKind.Utc
            || result.LisansBitisTarihiUtc is { Kind: not DateTimeKind.Utc }
            || Math.Abs((new DateTimeOffset(result.SunucuZamaniUtc) - now).TotalMinutes) > 5
            || (result.SunucuZamaniUtc - result.SonAktifTarihiUtc.Value).Duration().TotalMinutes > 1)
            throw new InvalidDataException("Lisans servisinin süre veya kullanıcı kapasitesi bilgisi geçersiz.");
        if (result.Ayarlar is not null)
        {
            WebLicensePackageCatalog.Resolve(result.Ayarlar);
            if (result.Ayarlar.KullaniciSayisi != result.KullaniciSayisi)
                throw new InvalidDataException("Lisans kapasitesi paketle uyuşmuyor.");
        }
        // A routine reply without settings, for an unchanged active license with the same
        // capacity, does not count as a fresh success. The state is handled like an offline
        // attempt, and its expiry can only move earlier.
        if (result.Ayarlar is null && !request.Aktivasyon && old?.Status == "AKTIF"
            && old.Settings is not null && old.LicenseId == request.LisansAnahtari
            && old.ServerIdentity == request.SunucuKimligi && old.SqlIdentity == request.SqlKimligi
            && old.UserLimit == result.KullaniciSayisi)
        {
            WebLicensePackageCatalog.Resolve(old.Settings);
            if (old.Settings.KullaniciSayisi == result.KullaniciSayisi)
            {
                var offline = Offline(old, request.LisansAnahtari, request.SunucuKimligi, request.SqlKimligi,
                    now);
                if (result.LisansBitisTarihiUtc is { } bitis && (offline.LicenseExpiresUtc is null
                    || new DateTimeOffset(bitis) < offline.LicenseExpiresUtc))
                    offline = offline with { LicenseExpiresUtc = new DateTimeOffset(bitis) };
                return offline;
            }
        }
        return new(request.LisansAnahtari, request.SunucuKimligi, request.SqlKimligi, "AKTIF",
            result.KullaniciSayisi, now, now, now,
            result.LisansBitisTarihiUtc is { } bitisTarihi ? new DateTimeOffset(bitisTarihi) : null,
            new DateTimeOffset(result.SonAktifTarihiUtc.Value))
        { Settings = result.Ayarlar };
    }
}
