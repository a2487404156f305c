/*
 * Runs the center-license activation for this server. The endpoint first requires an ERP
 * administrator, then `Activate` checks the registration ticket, the password and the tax number
 * against the hash kept in the ticket. It loads the server identity and a saved agreement
 * registration that still matches the current catalog, then sends a SOAP activation request inside
 * `states.Provision`, where the reply is validated before it is returned for saving. A mutable
 * `stage` string records progress so unexpected failures become a coded 503, while center status
 * codes reach HTTP results through `Rejection`, which the account login also uses.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Request body of the activation endpoint; `ToString` returns fixed text so formatting or logging
/// the object never shows the ticket, password or tax number.
/// </summary>
sealed class ActivateCenterLicense
{
    public string Ticket { get; init; } = null!;
    public string Password { get; init; } = null!;
    public string TaxNumber { get; init; } = null!;
    public WebPlatformLisansAyarlari? Settings { get; init; }
    public override string ToString() => "Web App center activation (credentials hidden)";
}
/// <summary>
/// Carries a center or session status code in the exception message; `Activate` catches it and
/// turns `Status` into an HTTP result through `Rejection`.
/// </summary>
sealed class CenterActivationRejected(string status) : Exception(status) { internal string Status => Message; }

sealed class WebLicenseCenterActivation(IConfiguration configuration, WebLicenseRegistrationTickets tickets,
    WebLicenseRegistrationStore registration, WebLicenseAgreementCatalog catalog, WebLicenseServerInfo info,
    WebLicenseSoapClient soap, WebServerLicenseStore installation, WebSoapLicenseStore states,
    ILogger<WebLicenseCenterActivation> logger)
{
    /// <summary>
    /// Throws `CenterActivationRejected` with `OTURUM_SURESI_DOLDU` when the ticket cannot be read
    /// at the current UTC time. Otherwise it returns the saved registration for this server and
    /// account only if its agreements still match the catalog.
    /// </summary>
    internal async Task<StoredLicenseRegistration?> Existing(string? ticket, CancellationToken ct)
    {
        var account = tickets.Read(ticket, DateTimeOffset.UtcNow) ?? throw new CenterActivationRejected("OTURUM_SURESI_DOLDU");
        var (server, sql) = await info.Identity(ct);
        return Current(await registration.Read(server, account, ct));
    }

    /// <summary>
    /// For each catalog document, finds the one saved agreement with the same type, version and
    /// SHA-256. If any document has no match it returns null. Otherwise the agreements are rebuilt
    /// in catalog order and unmatched saved entries are dropped. Example: a catalog of three
    /// documents and four saved entries, one of them an older version, gives three agreements.
    /// `SingleOrDefault` throws if two saved entries match the same document.
    /// </summary>
    private StoredLicenseRegistration? Current(StoredLicenseRegistration? saved)
    {
        if (saved is null) return null;
        var current = catalog.Read().Select(d => saved.Agreements.SingleOrDefault(a =>
            a.Tur == d.Type && a.Surum == d.Version && a.Sha256 == d.Sha256)).ToArray();
        return current.All(a => a is not null) ? saved with { Agreements = [.. current!] } : null;
    }

    /// <summary>
    /// Checks run in order. Echoed protocol, request id, server id and the fixed interval and
    /// tolerance values must match, otherwise InvalidDataException is thrown. A status other than
    /// `AKTIF` becomes a rejection. The customer, record and SQL binding must match, and the key
    /// must be non-blank and at most 100 characters.
    /// </summary>
    internal static WebSoapLicenseState ValidateResponse(WebPlatformLisansAktivasyonIstegi request,
        WebPlatformLisansAktivasyonSonucu response, DateTimeOffset now)
    {
        var validation = response.Dogrulama ?? throw new InvalidDataException("Aktivasyon doğrulaması yok.");
        if (validation.ProtokolSurumu != 1 || validation.IstekNo != request.IstekNo || validation.SunucuKimligi != request.SunucuKimligi ||
            validation.KontrolAraligiDakika != 15 || validation.ToleransGun != 7)
            throw new InvalidDataException("Aktivasyon yanıtı istekle eşleşmiyor.");
        if (validation.Durum != "AKTIF")
            throw new CenterActivationRejected(validation.Durum);
        if (response.MusteriId != request.MusteriId || response.LisansKayitNo != request.LisansKayitNo ||
            response.SqlKimligi != request.SqlKimligi || string.IsNullOrWhiteSpace(response.LisansAnahtari) ||
            response.LisansAnahtari.Length > 100)
            throw new InvalidDataException("Aktivasyon müşteri/sunucu bağı eşleşmiyor.");
        // Settings are compared only when the request sent some. Modules are sorted ordinally
        // before comparison, so order is ignored but duplicates count: ["B","A"] matches
        // ["A","B"], and ["A","A","B"] does not.
        if (request.Ayarlar is not null)
        {
            var requested = request.Ayarlar; var approved = validation.Ayarlar;
            if (approved is null || approved.Paket != requested.Paket || approved.KullaniciSayisi != requested.KullaniciSayisi ||
                approved.MobilKullaniciSayisi != requested.MobilKullaniciSayisi ||
                !approved.EkModuller.Order(StringComparer.Ordinal).SequenceEqual(requested.EkModuller.Order(StringComparer.Ordinal)))
                throw new InvalidDataException("Merkez paket seçimini doğrulamadı.");
        }
        // Simulates the first heartbeat of the new key, with no prior state, and accepts the
        // result only if the license rules allow it to be used right now.
        var heartbeat = new WebPlatformLisansKontrolIstegi
        {
            IstekNo = request.IstekNo, LisansAnahtari = response.LisansAnahtari,
            SunucuKimligi = request.SunucuKimligi, SqlKimligi = request.SqlKimligi, Aktivasyon = true
        };
        var result = WebSoapLicenseRules.Apply(null, heartbeat, validation, now);
        if (!WebSoapLicenseRules.CanUse(result, heartbeat.LisansAnahtari, heartbeat.SunucuKimligi, heartbeat.SqlKimligi, now))
            throw new InvalidDataException("Aktivasyon kullanıma uygun değil.");
        return result;
    }

    /// <summary>
    /// The cheap local checks come before any network or SQL work. An expired ticket gives 401. A
    /// bad password length or tax number gives 400, and so does a tax number whose uppercase
    /// SHA-256 hex differs from the hash stored at login. A configuration problem gives 409.
    /// </summary>
    internal async Task<WebLicenseActivationResult> Activate(ActivateCenterLicense input, CancellationToken ct)
    {
        var account = tickets.Read(input.Ticket, DateTimeOffset.UtcNow);
        if (account is null) return new(false, 401, "Merkez girişinizin süresi doldu. Aynı hesapla yeniden giriş yapın; kaydedilmiş onaylarınız korunur.");
        var tax = input.TaxNumber?.Trim();
        if (string.IsNullOrEmpty(input.Password) || input.Password.Length > 256 || tax is null ||
            ((tax.Length != 10 && tax.Length != 11) || tax.Any(c => c is < '0' or > '9') ||
             Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(tax))) != account.Customer.TaxNumberHash))
            return new(false, 400, "Merkez parolasını yeniden girin ve girişteki vergi no / TCKN bilgisini kullanın.");
        if (WebServerLicense.ConfigurationProblem(configuration, "activation-pending") is not null)
            return new(false, 409, "Merkez bağlantı ayarı geçersiz.");
        // Declared outside the inner try so the `finally` can blank the password on success and on
        // failure.
        WebPlatformLisansAktivasyonIstegi request;
        // Updated before each step; the general catch reads it to build the error code.
        var stage = "selection";
        try
        {
            if (input.Settings is null) return new(false, 409, "Paket ve kullanıcı seçimi gereklidir. Merkez hesabıyla yeniden giriş yapın.");
            // An ArgumentException raised anywhere in this try, for example by this call, is
            // answered with 400.
            WebLicensePackageCatalog.Resolve(input.Settings);
            stage = "identity";
            var identity = await info.Identity(ct);
            stage = "registration";
            // Activation needs a saved registration whose agreements match the current catalog;
            // the agreements are sent to the center as `Sozlesmeler`.
            var saved = Current(await registration.Read(identity.Server, account, ct)); if (saved is null) return new(false, 409, "Bu müşteri ve hesap için üç güncel sözleşme onayı kaydedilmelidir.");
            stage = "company_metadata";
            var pending = await info.Request("activation-pending", identity.Server, identity.Sql, true, null, ct);
            request = new()
            {
                IstekNo = pending.IstekNo, Kullanici = account.UserName, Parola = input.Password, MusteriId = account.Customer.Id,
                VergiNoTckn = tax, Ayarlar = input.Settings, LisansKayitNo = saved.Number, SunucuKimligi = identity.Server,
                SqlKimligi = identity.Sql, SunucuIp = pending.SunucuIp, PcAdi = pending.PcAdi, KullaniciAdi = pending.KullaniciAdi,
                UygulamaSurumu = pending.UygulamaSurumu, Kaynak = "Web App", Sirketler = pending.Sirketler, Sozlesmeler = saved.Agreements
            };
            stage = "schema";
            await installation.EnsureSchema(ct);
            // The inner try exists only so the password is cleared from `request` once
            // provisioning ends, whether it succeeds or throws.
            try
            {
                stage = "local_transaction";
                // The callback captures `stage`, so a failure is labelled as the center call,
                // validation, or anything `Provision` does after the callback returns
                // (`local_save`).
                await states.Provision(async () =>
                {
                    stage = "center_request";
                    var response = await soap.Activate(request, ct);
                    stage = "center_validation";
                    var validated = ValidateResponse(request, response, DateTimeOffset.UtcNow);
                    stage = "local_save";
                    return validated;
                }, account.UserName, saved.Number, ct);
            }
            finally { request.Parola = ""; }
            // Only the center user name and customer id are logged, never the password or tax
            // number.
            logger.LogInformation("Web App center license activation completed. CenterUser {CenterUser} CenterCustomerId {CenterCustomerId}", account.UserName, account.Customer.Id);
            return new(true, 200, "Sunucu lisansı etkinleştirildi. ERP girişine devam edebilirsiniz.");
        }
        catch (ArgumentException) { return new(false, 400, "Paket, kullanıcı sayısı veya modül seçimi geçersiz."); }
        catch (CenterActivationRejected rejected) { return Rejection(rejected.Status); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // Any exception not mapped above gets a code derived from `stage` and the exception.
            // Only the type name is logged. Cancellation is rethrown only when the caller's token
            // was cancelled; other cancellations end up here as 503.
            var code = WebLicenseActivationErrors.Code(stage, exception);
            logger.LogWarning("Web App center activation unavailable. Code {Code} Stage {Stage} ErrorType {ErrorType}", code, stage, exception.GetType().Name);
            return new(false, 503, WebLicenseActivationErrors.Message(code) + " Hata kodu: " + code);
        }
    }

    /// <summary>
    /// An unknown status, including the `OTURUM_SURESI_DOLDU` thrown by `Existing`, falls to the
    /// 503 default.
    /// </summary>
    internal static WebLicenseActivationResult Rejection(string status) => status switch
    {
        "KAYIT_DEGISTI" => new(false, 409, "Lisans ayarları başka işlemde değişmiş. Aynı hesapla yeniden giriş yapıp güncel bilgileri alın."),
        "GECERSIZ_PAKET" => new(false, 400, "Seçilen paket, kullanıcı sayıları veya modüller uygun değil."),
        "KIMLIK_DOGRULANAMADI" => new(false, 401, "Merkez parolası veya hesap durumu doğrulanamadı."),
        "YETKISIZ" => new(false, 403, "Merkez hesabının bu müşteri için lisanslama yetkisi yok. Aktif, bayi ve lisans yetkisi alanlarını kontrol edin."),
        "LISANS_HAKKI_YOK" => new(false, 409, "Bu müşteri için merkezde Web App lisansı tanımlı değil."),
        "LISANS_SECIMI_GEREKLI" => new(false, 409, "Merkezde birden fazla Web App lisansı var; bu kurulumun lisansı belirlenmeli."),
        "BANLI" => new(false, 403, "Lisans merkez tarafından engellenmiş."),
        "PASIF" or "SURESI_DOLDU" => new(false, 409, "Merkezdeki lisans pasif veya süresi dolmuş."),
        "KAYIT_UYUSMAZLIGI" or "SUNUCU_UYUSMAZLIGI" => new(false, 409, "Lisans başka bir müşteri, sunucu veya SQL kaydına bağlı. Merkezden kontrol edin."),
        "SOZLESME_GECERSIZ" => new(false, 409, "Merkezdeki sözleşme sürümleri onaylanan metinlerle uyuşmuyor."),
        "COK_FAZLA_ISTEK" => new(false, 429, "Çok fazla deneme yapıldı. Bir dakika sonra yeniden deneyin."),
        "MUSTERI_BELIRSIZ" or "MUSTERI_BULUNAMADI" => new(false, 409, "Merkezde vergi no / TCKN için tek müşteri doğrulanamadı."),
        _ => new(false, 503, "Lisans merkezi aktivasyonu tamamlayamadı. Merkez SQL geçişini ve servis kurulumunu kontrol edin.")
    };

    /// <summary>
    /// Requires `CanChange`, otherwise 403. The `error` field is filled only on failure, and the
    /// HTTP status comes from the activation result. The endpoint uses the login-attempt filter and
    /// the `login` rate-limit policy.
    /// </summary>
    internal static void Map(WebApplication app) => app.MapPost("/api/licensing/center-activate", async (
        ActivateCenterLicense input, WebLicenseCenterActivation activation, WebLicenseManagement management,
        HttpContext context, CancellationToken ct) =>
    {
        if (!await management.CanChange(context, ct)) return Results.Json(new { error = "Yeniden lisanslama için ERP yönetici girişi gerekir." }, statusCode: 403);
        var result = await activation.Activate(input, ct);
        return Results.Json(new { result.Activated, result.Message, error = result.Activated ? null : result.Message }, statusCode: result.Status);
    }).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
}
