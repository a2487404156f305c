/*
 * Serves the Web App's server-license endpoints: Map registers a status GET and an activation
 * POST, each resolving this class and turning its state or result record into a JSON response.
 * Status reports how far the ERP database and central licensing are set up and whether a license
 * state exists. Activate authenticates an ERP administrator, validates the license with the
 * central service and records the selection in the license store. Both flows log only exception
 * type names or the user id, and rethrow cancellation that the caller's token requested.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class WebLicenseActivation
{
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly WebServerLicense _license;
    private readonly WebServerLicenseStore _store;
    private readonly ErpIdentityService _identities;
    private readonly Microsoft.Extensions.Logging.ILogger<WebLicenseActivation> _logger;

    public WebLicenseActivation(
        ErpDatabaseSettings settings,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        WebServerLicense license,
        WebServerLicenseStore store,
        ErpIdentityService identities,
        Microsoft.Extensions.Logging.ILogger<WebLicenseActivation> logger)
    {
        _settings = settings;
        _configuration = configuration;
        _license = license;
        _store = store;
        _identities = identities;
        _logger = logger;
    }

    /// <summary>
    /// Builds the state in tiers: without configured ERP settings it reports sample-data mode,
    /// without a usable central service address it reports pending setup, and otherwise a null
    /// current state asks for a center login while a non-null one passes on its user limit.
    /// </summary>
    internal async System.Threading.Tasks.Task<WebLicenseActivationState> Status(System.Threading.CancellationToken ct)
    {
        if (!_settings.Configured)
            return new(false, false, false, "Örnek veri modu.", null, false);
        // A placeholder license id is passed only to check the service configuration; any non-null
        // problem string counts as not configured.
        var licensingConfigured = WebServerLicense.ConfigurationProblem(_configuration, "installation-pending") is null;
        if (!licensingConfigured)
            return new(true, false, false,
                "Merkezi SOAP lisans servisi adresi henüz tanımlanmamış. Sistem yöneticiniz bağlantı ayarını tamamladıktan sonra yeniden kontrol edin.",
                null, false);
        // Any failure other than cancellation through ct is logged by type name and reported like
        // an existing license without a user limit, which leaves the license check to the user
        // login.
        try
        {
            var state = await _license.CurrentState(ct);
            return state is null
                ? new(true, false, true, "Merkez lisans hesabınızla giriş yapın.", null, false)
                : new(true, true, true, "Lisans kullanıcı girişinde kontrol edilir.", state.UserLimit, false);
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (System.Exception error)
        {
            _logger.LogWarning("Web App license installation status unavailable. ErrorType {ErrorType}",
                error.GetType().Name);
            return new(true, true, true, "Lisans kullanıcı girişinde kontrol edilir.", null, false);
        }
    }

    /// <summary>
    /// Inputs are bounded before any work: license id and user name must be non-blank and at most
    /// 100 characters, and the password non-null and at most 256, so an empty password passes this
    /// check.
    /// </summary>
    internal async System.Threading.Tasks.Task<WebLicenseActivationResult> Activate(
        ActivateWebLicense input,
        System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.LicenseId) || input.LicenseId.Length > 100 ||
            string.IsNullOrWhiteSpace(input.UserName) || input.UserName.Length > 100 ||
            input.Password is null || input.Password.Length > 256)
            return new(false, 400, "Lisans numarası, ERP yönetici kullanıcı adı ve parolası gereklidir.");
        // GetValue<bool> yields false when the key is absent, so this path answers 409 unless
        // configuration explicitly enables it.
        if (!_configuration.GetValue<bool>("Licensing:AllowLegacyErpActivation"))
            return new(false, 409, "Eski ERP yönetici aktivasyonu kapalı. Merkez hesabıyla sunucu lisans aktivasyonunu kullanın.");
        try
        {
            var user = await _identities.AuthenticateAsync(input.UserName, input.Password, ct);
            if (user is null) return new(false, 401, "ERP yönetici kullanıcı adı veya parolası hatalı.");
            if (!user.Admin)
                return new(false, 403, "Sunucu lisansını etkinleştirmek için ERP yönetici yetkisi gereklidir.");
            var licenseId = input.LicenseId.Trim();
            // The trimmed id is checked, validated and stored, so ' L1 ' is handled as 'L1'.
            if (WebServerLicense.ConfigurationProblem(_configuration, licenseId) is not null)
                return new(false, 409, "Merkezi SOAP lisans servisi bağlantı ayarı tamamlanmamış.");
            await _store.EnsureSchema(ct);
            var activation = await _license.Validate(ct, licenseId, user.UserName);
            if (activation is null)
                return new(false, 409,
                    "Aktivasyon doğrulanamadı. Lisansın bu sunucuya tanımlı olduğunu ve lisans merkezi kurulumunu kontrol edin.");
            // Only a non-null validation reaches here; the store records the license id with the
            // admin's ERP user id.
            await _store.SelectLicense(licenseId, user.Id, ct);
            _logger.LogInformation("Web App server license activation completed. UserId {UserId}", user.Id);
            return new(true, 200, "Sunucu lisansı etkinleştirildi. ERP girişine devam edebilirsiniz.");
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (System.Exception error)
        {
            // Failures in authentication, schema setup, validation or storage all become 503 with
            // one generic message.
            _logger.LogWarning("Web App activation unavailable. ErrorType {ErrorType}", error.GetType().Name);
            return new(false, 503,
                "Aktivasyon tamamlanamadı. ERP yönetici doğrulaması, lisans SQL kurulum yetkisi ve SOAP servis bağlantısını kontrol edin.");
        }
    }

    /// <summary>
    /// True for requests that FirstInstallRoutes accepts, for GET of the licensing status and
    /// agreements paths, and for POST to the four licensing action paths; any other method or path
    /// gives false.
    /// </summary>
    internal static bool BootstrapRoute(string method, Microsoft.AspNetCore.Http.PathString path)
        => FirstInstallRoutes.Bootstrap(method, path)
           || (Microsoft.AspNetCore.Http.HttpMethods.IsGet(method) &&
               (path == "/api/licensing/status" || path == "/api/licensing/agreements"))
           || (Microsoft.AspNetCore.Http.HttpMethods.IsPost(method) &&
               (path == "/api/licensing/activate" || path == "/api/licensing/center-login" ||
                path == "/api/licensing/registration" || path == "/api/licensing/center-activate"));

    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/licensing/status", async (
                WebLicenseActivation activation,
                Microsoft.AspNetCore.Http.HttpContext context,
                System.Threading.CancellationToken ct) =>
            {
                // A request already carrying an erpUserId claim gets a fixed signed-in state
                // without contacting the license service.
                if (context.User.HasClaim(c => c.Type == "erpUserId"))
                    return Microsoft.AspNetCore.Http.Results.Json(new WebLicenseActivationState(
                        true, true, true, "Kullanıcı girişi tamamlandı.", null, false));
                var status = await activation.Status(ct);
                // An unavailable status is sent as a 503 error object carrying the status message;
                // otherwise the state record itself is serialized.
                return status.Unavailable
                    ? Microsoft.AspNetCore.Http.Results.Json(
                        new { error = "license_validation_unavailable", message = status.Message },
                        statusCode: 503)
                    : Microsoft.AspNetCore.Http.Results.Json(status);
            })
            .AddEndpointFilter<WebLoginAttemptFilter>()
            .RequireRateLimiting("login");
        // Like the status endpoint, activation passes the login-attempt filter and the 'login'
        // rate-limiting policy.
        app.MapPost("/api/licensing/activate", async (
                ActivateWebLicense input,
                WebLicenseActivation activation,
                System.Threading.CancellationToken ct) =>
            {
                var result = await activation.Activate(input, ct);
                // The HTTP status comes from the result, and error repeats the message only on
                // failure, so a success body has error null.
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    activated = result.Activated,
                    message = result.Message,
                    error = result.Activated ? null : result.Message
                }, statusCode: result.Status);
            })
            .AddEndpointFilter<WebLoginAttemptFilter>()
            .RequireRateLimiting("login");
    }
}
