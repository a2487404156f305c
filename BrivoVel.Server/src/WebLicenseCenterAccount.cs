/*
 * Verifies a center account and selects one customer by tax number. It signs in over SOAP, lists
 * customers and fetches that customer's existing license profile, then issues a registration
 * ticket holding the customer's id, name and tax-number hash, which `Activate` later checks. The
 * endpoint adds any current stored registration and the package catalog data to the login result.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

sealed class WebLicenseCenterAccount(IConfiguration configuration, WebLicenseSoapClient soap, ILogger<WebLicenseCenterAccount> logger, WebLicenseRegistrationTickets tickets)
{
    internal async Task<CenterLoginResult> Login(LicenseCenterLogin input, CancellationToken ct)
    {
        // Rejects input before any SOAP call: the user name must be non-blank and at most 100
        // characters, the password 1 to 256.
        if (string.IsNullOrWhiteSpace(input.UserName) || input.UserName.Length > 100 || string.IsNullOrEmpty(input.Password) || input.Password.Length > 256)
            return new(400, false, "Merkez kullanıcı adı ve parolası gereklidir.");
        // The tax number is trimmed and must be 10 or 11 ASCII digits; " 12345678901 " passes as
        // an 11-digit TCKN.
        var tax = input.TaxNumber?.Trim();
        if (tax is null || ((tax.Length != 10 && tax.Length != 11) || tax.Any(c => c is < '0' or > '9')))
            return new(400, false, "Vergi no 10, TCKN 11 rakam olmalıdır.");
        if (WebServerLicense.ConfigurationProblem(configuration, "center-login") is not null)
            return new(409, false, "Merkez servis adresi tanımlanmamış.");

        try
        {
            var login = await soap.AccountCall("OturumAc", input.UserName, input.Password, ct);
            // `XmlConvert.ToBoolean` accepts "true"/"1" and "false"/"0"; any other value throws,
            // which the catch below turns into 503.
            if (!XmlConvert.ToBoolean(login.Value))
                return new(401, false, "Merkez kullanıcı adı veya parolası hatalı.");

            var list = await soap.AccountCall("MusteriGetir", input.UserName, input.Password, ct);
            XNamespace ns = configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/";
            // Two matches are enough to tell none, one and several apart; each `Vkno` is trimmed
            // before the ordinal comparison.
            var matches = list.Elements(ns + "MusteriDto").Where(c => c.Element(ns + "Vkno")?.Value.Trim() == tax).Take(2).ToArray();
            if (matches.Length == 0)
                return new(404, false, "Bu vergi no / TCKN ile müşteri bulunamadı.");
            if (matches.Length != 1)
                return new(409, false, "Bu numarayla birden fazla müşteri bulundu. Merkez kayıtlarını kontrol edin.");
            var match = matches[0];
            // A non-numeric or non-positive `Id`, or a blank `Adi`, is treated as bad center data
            // and ends as 503, not 404.
            if (!int.TryParse(match.Element(ns + "Id")?.Value, out var id) || id <= 0 ||
                string.IsNullOrWhiteSpace(match.Element(ns + "Adi")?.Value))
                throw new InvalidDataException("Müşteri kaydı geçersiz.");
            // Only the uppercase hex SHA-256 of the UTF-8 tax number goes into the customer;
            // `Activate` recomputes it the same way to compare.
            var customer = new MatchedLicenseCustomer(id, match.Element(ns + "Adi")!.Value,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(tax))));
            var existing = await soap.Profile(new() { Kullanici = input.UserName, Parola = input.Password, MusteriId = id, VergiNoTckn = tax }, ct);
            // Non-active profiles reuse the activation status mapping so login and activation
            // report the same HTTP codes.
            if (existing.Durum != "AKTIF")
            {
                var rejected = WebLicenseCenterActivation.Rejection(existing.Durum);
                return new(rejected.Status, false, rejected.Message);
            }
            // The profile must echo version 1 and the chosen customer, and must carry settings.
            // `Resolve` then validates those settings; its exceptions reach the general catch and
            // give 503 here.
            if (existing.SozlesmeSurumu != 1 || existing.MusteriId != id ||
                existing.Ayarlar is null)
                throw new InvalidDataException("Merkez paket yanıtı eşleşmiyor.");
            WebLicensePackageCatalog.Resolve(existing.Ayarlar);
            return new(200, true, "Merkez girişi doğrulandı. Sözleşme onaylarından sonra sunucu lisansını etkinleştirebilirsiniz.", tickets.Issue(input.UserName, customer, DateTimeOffset.UtcNow), customer, existing.Ayarlar, existing.Kayitli);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // Only the exception type is logged, so credentials and SOAP details stay out of the
            // log.
            logger.LogWarning("Web App center account verification unavailable. ErrorType {ErrorType}", exception.GetType().Name);
            return new(503, false, "Merkez hesabı doğrulanamadı. Servis bağlantısını ve WebPlatformLisansBilgiGetir metodu/paket SQL güncellemesini kontrol edin.");
        }
    }

    internal static void Map(WebApplication app) =>
        app.MapPost("/api/licensing/center-login", async (
            LicenseCenterLogin input, WebLicenseCenterAccount account,
            WebLicenseCenterActivation activation, WebLicenseManagement management, HttpContext context,
            ILogger<WebLicenseCenterAccount> logger, CancellationToken ct) =>
        {
            if (!await management.CanChange(context, ct))
                return Results.Json(new { error = "Yeniden lisanslama için ERP yönetici girişi gerekir." },
                    statusCode: 403);

            var result = await account.Login(input, ct);
            // The stored registration is looked up only after a successful login. If that read
            // fails, the whole response becomes 503 instead of the login result.
            StoredLicenseRegistration? stored = null;
            try
            {
                if (result.Authenticated)
                    stored = await activation.Existing(result.RegistrationTicket, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                logger.LogWarning("Web App stored license registration unavailable. ErrorType {ErrorType}", exception.GetType().Name);
                return Results.Json(new { error = "Mevcut lisans kayıt bilgileri SQL'den okunamadı. Bağlantıyı kontrol edip yeniden deneyin." }, statusCode: 503);
            }
            // `registrationNumber` is null when no current registration exists, `verified` repeats
            // `authenticated`, and `baseModules` lists the base modules for indices 0 to 2.
            return Results.Json(new
            {
                authenticated = result.Authenticated,
                customer = result.Customer is null ? null : new { id = result.Customer.Id, name = result.Customer.Name },
                registrationTicket = result.RegistrationTicket,
                registrationNumber = stored?.Number,
                verified = result.Authenticated,
                settings = result.Settings,
                settingsSaved = result.SettingsSaved,
                packages = WebLicensePackageCatalog.Packages,
                options = WebLicensePackageCatalog.Options(),
                baseModules = Enumerable.Range(0, 3).Select(WebLicensePackageCatalog.BaseModules).ToArray(),
                result.Message,
                validationError = result.Authenticated ? null : result.Message
            }, statusCode: result.Status);
        }).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
}
