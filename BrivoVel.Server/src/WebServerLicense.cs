/*
 * Decides whether the web server may run under a license by combining a stored per-license SOAP
 * state with this server's and SQL's identity. The license id comes from the selected SOAP
 * license, then the active installation license, then configuration. ValidateDetailed reads the
 * state, refreshes it through RefreshCore when due, and turns it into a ServerLicenseDecision;
 * activation always forces a refresh. RefreshCore runs inside States.Update, so the state its
 * callback returns is what gets stored, and network or response failures store an offline state
 * instead of throwing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application; 
using BrivoVel.Contracts; 

namespace BrivoVel.Server; 

/// <summary>
/// A null Decision with no message means unlicensed; UnavailableMessage is set only when the check
/// itself failed.
/// </summary>
internal sealed record WebLicenseValidation(ServerLicenseDecision? Decision, string? UnavailableMessage = null);

internal sealed class WebServerLicense
{
    internal const string HttpName = "server-license";
    private readonly Microsoft.Extensions.Configuration.IConfiguration Config; 
    private readonly ErpDatabaseSettings Erp; 
    private readonly WebServerLicenseStore Store; 
    private readonly WebSoapLicenseStore States; 
    private readonly WebLicenseServerInfo Info; 
    private readonly WebLicenseSoapClient Soap; 
    private readonly Microsoft.Extensions.Logging.ILogger<WebServerLicense> Logger; 

    public WebServerLicense(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ErpDatabaseSettings settings,
        WebServerLicenseStore installation,
        WebSoapLicenseStore states,
        WebLicenseServerInfo info,
        WebLicenseSoapClient soap,
        Microsoft.Extensions.Logging.ILogger<WebServerLicense> logger)
    {
        Config = configuration; 
        Erp = settings;
        Store = installation;
        States = states;
        Info = info;
        Soap = soap;
        Logger = logger;
    } 

    /// <summary>
    /// Returns the first problem message, or null when configuration is usable; a non-blank
    /// licenseId argument replaces the configured id in the id checks.
    /// </summary>
    internal static string? ConfigurationProblem(Microsoft.Extensions.Configuration.IConfiguration configuration, string? licenseId = null)
    {
        if (string.IsNullOrWhiteSpace(licenseId ?? configuration["Licensing:LicenseId"]))
            return "Sunucu lisans kurulumu tamamlanmamış. Licensing:LicenseId veya SQL aktivasyon kaydı gereklidir.";
        if ((licenseId ?? configuration["Licensing:LicenseId"])!.Length > 100) return "Lisans anahtarı en fazla 100 karakter olmalıdır.";
        if (!Uri.TryCreate(configuration["Licensing:AuthorityUrl"], UriKind.Absolute, out var authority) ||
            !string.IsNullOrEmpty(authority.UserInfo) ||
            (authority.Scheme != Uri.UriSchemeHttps && (authority.Scheme != Uri.UriSchemeHttp || !configuration.GetValue<bool>("Licensing:AllowHttp"))))
            return "Licensing:AuthorityUrl için geçerli bir HTTPS SOAP servis adresi tanımlanmalıdır. Geçici HTTP kullanımı Licensing:AllowHttp ile ayrıca açılmalıdır.";
        // A missing namespace falls back to the default shown, and any namespace must parse as an
        // absolute URI.
        string nameSpace = configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/"; 
        if (!Uri.TryCreate(nameSpace, UriKind.Absolute, out _)) return "Licensing:SoapNamespace geçersiz."; 
        return null; 
    } 

    private async Task<string?> LicenseId(CancellationToken ct)
    { 
        // The ?? chain falls through only on null, so a blank id from an earlier source stops the
        // fallback and is rejected later by the blank checks.
        return (await States.SelectedLicense(ct))
            ?? await Store.ActiveLicense(ct)
            ?? Config["Licensing:LicenseId"];
    } 

    internal async Task<WebSoapLicenseState?> CurrentState(CancellationToken ct)
    {
        var id = await LicenseId(ct);
        return string.IsNullOrWhiteSpace(id) ? null : await States.Read(id, ct);
    } 

    private static ServerLicenseDecision? Decision(WebSoapLicenseState? state, string id, string server, string? sql)
    { 
        DateTimeOffset now = DateTimeOffset.UtcNow; 
        // The ! below relies on CanUse returning true only when state and LastSuccessUtc are
        // present.
        if (!WebSoapLicenseRules.CanUse(state, id, server, sql, now)) return null; 
        // The offline deadline is the last success plus OfflineTolerance, but an expiry earlier
        // than that deadline replaces it.
        DateTimeOffset offline = state!.LastSuccessUtc!.Value.Add(WebSoapLicenseRules.OfflineTolerance);
        if (state.LicenseExpiresUtc is { } expiry && expiry < offline) offline = expiry;
        return new ServerLicenseDecision(WebSoapLicenseStore.Handle(id)!, "", server, sql, true,
            state.LastSuccessUtc.Value, offline, state.UserLimit) { WebPackage = state.Settings?.Paket }; 
    } 

    internal async Task<ServerLicenseDecision?> Validate(CancellationToken ct, string? activationLicenseId = null, string? erpUser = null)
    {
        var result = await ValidateDetailed(ct, activationLicenseId, erpUser);
        return result.Decision;
    }

    internal async Task<WebLicenseValidation> ValidateDetailed(CancellationToken ct, string? activationLicenseId = null, string? erpUser = null)
    {
        try
        {
            // An unconfigured ERP database gives no decision and no message, so callers see it as
            // unlicensed rather than unavailable.
            if (!Erp.Configured) return new(null);
            string? id = activationLicenseId ?? await LicenseId(ct);
            if (string.IsNullOrWhiteSpace(id) || id.Length > 100) return new(null);
            var identity = await Info.Identity(ct);
            if (activationLicenseId is not null)
            {
                // Activation bypasses the due check and succeeds only when the center answered
                // AKTIF and the applied state passes CanUse.
                var refreshed = await RefreshCore(id, true, erpUser, ct);
                return new(refreshed.Accepted
                    ? Decision(refreshed.State, id, identity.Server, identity.Sql) : null);
            }
            var state = await States.Read(id, ct);
            // A refresh happens only when due and configuration is valid; otherwise the stored
            // state is judged as it is until its offline deadline.
            if (WebSoapLicenseRules.Due(state, DateTimeOffset.UtcNow) && ConfigurationProblem(Config, id) is null)
                state = (await RefreshCore(id, false, null, ct)).State;
            return new(Decision(state, id, identity.Server, identity.Sql));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            WebAppAudit.RecordFailure(ex);
            Logger.LogWarning("Web App SOAP license validation unavailable. ErrorType {ErrorType} SqlNumber {SqlNumber}",
                ex.GetType().Name, (ex as SqlException)?.Number);
            return new(null, ex is SqlException
                ? "Lisans kontrolü için SQL veritabanına erişilemiyor. Bağlantıyı kontrol edip yeniden deneyin. Bu hata lisansın iptal edildiği anlamına gelmez."
                : "Lisans doğrulama kaydı şu anda okunamıyor. Sunucu hata kaydını kontrol edip yeniden deneyin.");
        }
    }

    internal async Task<WebSoapLicenseState?> Refresh(CancellationToken ct)
    {
        // Passing a non-blank id checks only the authority and namespace settings before any
        // license id lookup.
        if (!Erp.Configured || ConfigurationProblem(Config, "installation-pending") is not null) return null;
        var id = await LicenseId(ct);
        if (string.IsNullOrWhiteSpace(id) || ConfigurationProblem(Config, id) is not null) return null;
        return (await RefreshCore(id, false, null, ct)).State;
    }

    /// <summary>
    /// force skips both the due check and the identity-mismatch branch; accepted is set inside the
    /// Update callback and reported with the stored state.
    /// </summary>
    private async Task<(WebSoapLicenseState? State, bool Accepted)> RefreshCore(string id, bool force, string? erpUser, CancellationToken ct)
    { 
        if (ConfigurationProblem(Config, id) is not null) return (null, false); 
        WebSoapLicenseState? state;
        var identity = await Info.Identity(ct); 
        bool accepted = false;
        state = await States.Update(id, async old =>
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (!force && !WebSoapLicenseRules.Due(old, now)) return old;
            // On an identity mismatch the SOAP call is skipped, and the old state is stored with a
            // mismatch status, a zero user limit and this attempt's time.
            if (old is not null && (old.ServerIdentity != identity.Server || old.SqlIdentity != identity.Sql) && !force)
                return old with { Status = "SUNUCU_UYUSMAZLIGI", UserLimit = 0, LastAttemptUtc = now };
            var request = await Info.Request(id, identity.Server, identity.Sql, force, erpUser, ct); 
            try
            {
                var result = await Soap.Check(request, ct);
                var applied = WebSoapLicenseRules.Apply(old, request, result, DateTimeOffset.UtcNow);
                accepted = result.Durum == "AKTIF"
                    && WebSoapLicenseRules.CanUse(applied, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow);
                return applied;
            } 
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                Logger.LogWarning("Web App license center offline; last successful verification remains unchanged."); 
                return WebSoapLicenseRules.Offline(old, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow); 
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException or InvalidOperationException) 
            {
                Logger.LogWarning("Web App license center response rejected. ErrorType {ErrorType}", ex.GetType().Name); 
                return WebSoapLicenseRules.Offline(old, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow); 
            } 
        }, ct);
        return (state, accepted);
    } 
}
