/*
 * Exposes licensing endpoints for the web server and runs a background license refresh.
 * WebLicenseManagement gates the license management view behind ERP admin rights.
 * WebLicenseRefreshWorker periodically refreshes the server license in a fresh DI scope.
 * WebLicenseRegistrationService validates a login ticket and the agreement receipts, then records
 * the registration through the store. Each outcome becomes an HTTP status plus a user-facing
 * message.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.RateLimiting;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// The license constructor parameter is not captured; the manage endpoint injects its own
/// WebServerLicense.
/// </summary>
internal sealed class WebLicenseManagement(WebServerLicense license, FormMenu menu)
{
  private readonly FormMenu _menu = menu;
  /// <summary>
  /// A caller without an erpUserId claim is never admin. Otherwise the menu is loaded first, so
  /// AktifKullanici reflects the current user before its Admin flag is read.
  /// </summary>
  internal async Task<bool> IsAdmin(HttpContext context, CancellationToken ct)
  {
    if (!context.User.HasClaim(claim => claim.Type == "erpUserId")) return false;
    await _menu.YukleAsync(ct);
    return _menu.AktifKullanici?.Admin == true;
  }
  /// <summary>
  /// This is the inverse rule of IsAdmin: a caller with no erpUserId claim may change, and only an
  /// ERP caller also needs admin rights.
  /// </summary>
  internal async Task<bool> CanChange(HttpContext context, CancellationToken ct) =>
    !context.User.HasClaim(claim => claim.Type == "erpUserId") || await IsAdmin(context, ct);
  internal static void Map(WebApplication app)
  {
    // The summary and active-session endpoints are registered alongside, so one Map call wires
    // every licensing route shown here.
    WebLicenseSummaryService.Map(app);
    WebActiveSessions.Map(app);
    app.MapGet("/api/licensing/manage", async (WebLicenseManagement management, WebServerLicense license, HttpContext context, CancellationToken ct) =>
    {
      // IsAdmin returns false without the erpUserId claim, so this endpoint answers 403 to non-ERP
      // callers as well.
      if (!await management.IsAdmin(context, ct))
        return Results.Json(new MessageAnswer<string>("Yeniden lisanslama için ERP yönetici yetkisi gerekir."), statusCode: 403);
      // A null state yields licensed false and null limit/settings rather than an error.
      var state = await license.CurrentState(ct);
      return Results.Json(new
      {
        fallbackAvailable = true,
        licensed = state?.Status == "AKTIF",
        hasUserLimit = true,
        userLimit = state?.UserLimit,
        ayarlar = state?.Settings,
        message = "Mevcut lisansınız korunur. Değişiklikleri lisans yetkili merkez/bayi hesabıyla doğrulayın."
      });
    });
  }
}

internal sealed class WebLicenseRefreshWorker(IServiceScopeFactory scopes, ILogger<WebLicenseRefreshWorker> logger) : BackgroundService
{
  private readonly IServiceScopeFactory _scopes = scopes;
  private readonly ILogger<WebLicenseRefreshWorker> _logger = logger;

  /// <summary>
  /// Each loop refreshes once, then sleeps until the next check is due. Cancellation during either
  /// the refresh or the sleep ends the worker quietly.
  /// </summary>
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    using var auditScope = _logger.BeginScope(new Dictionary<string, object?>
    {
      ["Source"] = "Web App",
      ["UserId"] = null,
      ["CompanyId"] = null
    });
    while (!stoppingToken.IsCancellationRequested)
    {
      // The default is a full interval, which is used when the refresh throws or returns null.
      var delay = WebSoapLicenseRules.CheckInterval;
      try
      {
        // Each pass gets its own scope, so scoped services such as WebServerLicense are not held
        // for the worker's lifetime.
        using var scope = _scopes.CreateScope();
        var state = await scope.ServiceProvider.GetRequiredService<WebServerLicense>().Refresh(stoppingToken);
        // The wait counts from the last attempt, not from now. For example, with a 60-minute
        // interval and a last attempt 45 minutes ago, the delay is 15 minutes.
        if (state is not null) delay = state.LastAttemptUtc.Add(WebSoapLicenseRules.CheckInterval) - DateTimeOffset.UtcNow;
      }
      catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
      {
        return;
      }
      catch (Exception ex)
      {
        _logger.LogWarning("Web App SOAP license background check unavailable. ErrorType {ErrorType}", ex.GetType().Name);
      }
      // The wait is clamped to between one second and one interval. A stale attempt cannot spin
      // the loop, and a future timestamp cannot stall it.
      if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
      if (delay > WebSoapLicenseRules.CheckInterval) delay = WebSoapLicenseRules.CheckInterval;
      try
      {
        await Task.Delay(delay, stoppingToken);
      }
      catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
      {
        return;
      }
    }
  }
}
internal sealed class SubmitLicenseRegistration
{
  public string? Ticket { get; init; }
  public LicenseAgreementReceipt[]? Agreements { get; init; }
  /// <summary>
  /// The ticket is kept out of the string form, so logging the request does not print it.
  /// </summary>
  public override string ToString() => "Web App license registration (ticket hidden)";
}
internal sealed record WebLicenseRegistrationResult(int Status, string? RegistrationNumber, string Message);

internal sealed class WebLicenseRegistrationService(
  WebLicenseRegistrationTickets tickets,
  WebLicenseAgreementCatalog catalog,
  WebLicenseRegistrationStore store,
  WebLicenseServerInfo info,
  ILogger<WebLicenseRegistrationService> logger)
{
  private readonly WebLicenseRegistrationTickets _tickets = tickets;
  private readonly WebLicenseAgreementCatalog _catalog = catalog;
  private readonly WebLicenseRegistrationStore _store = store;
  private readonly WebLicenseServerInfo _info = info;
  private readonly ILogger<WebLicenseRegistrationService> _logger = logger;

  internal async Task<WebLicenseRegistrationResult> Submit(SubmitLicenseRegistration input, string? ip, CancellationToken ct)
  {
    // The ticket is checked against the current UTC time, so an expired or unreadable ticket gives
    // 401 before anything is stored.
    var account = _tickets.Read(input.Ticket, DateTimeOffset.UtcNow);
    if (account is null) return new(401, null, "Merkez girişinizin süresi dolmuş veya doğrulanamıyor. Yeniden giriş yapın.");
    var documents = _catalog.Read();
    // The receipts must match the catalog's current documents; a mismatch is a 409.
    if (!LicenseAgreementRules.Matches(documents, input.Agreements!)) return new(409, null, "Lisans, Gizlilik ve KVKK sözleşmelerinin güncel sürümlerinin üçünü de onaylayın.");
    try
    {
      var (serverId, _) = await _info.Identity(ct);
      // The documents passed on are the catalog copy just matched, not the client-sent receipts.
      var result = await _store.Register(serverId, account.UserName, documents, ip, ct, account.Customer);
      _logger.LogInformation("Web App server license registration and three agreement acceptances saved.");
      return new(200, result.Number, "Lisans kayıt numaranız ve üç sözleşme onayınız kaydedildi. Merkez parolanızı yeniden girerek sunucu lisansını etkinleştirin.");
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (SqlException ex) when (ex.Number == 51004) { return new(409, null, "Bu sunucunun kayıt numarası başka bir müşteriye bağlı. Merkezden sunucu aktarımı yapılmalıdır."); }
    catch (Exception ex)
    {
      _logger.LogWarning("Web App license registration rolled back. ErrorType {ErrorType}", ex.GetType().Name);
      return new(503, null, "Lisans numarası ve sözleşme onayları kaydedilemedi. SQL kayıt/kurulum yetkisini kontrol edip yeniden deneyin.");
    }
  }

  internal static void Map(WebApplication app)
  {
    app.MapGet("/api/licensing/agreements", (WebLicenseAgreementCatalog catalog) => Results.Ok(new PackResult<IReadOnlyList<LicenseAgreementDocument>>(catalog.Read())));
    // The login rate-limit policy throttles registration attempts.
    app.MapPost("/api/licensing/registration", async (SubmitLicenseRegistration input, HttpContext context, WebLicenseRegistrationService service, CancellationToken ct) =>
    {
      // When the remote address is unknown, an empty string is passed as the IP.
      var result = await service.Submit(input, context.Connection.RemoteIpAddress?.ToString() ?? "", ct);
      // success and error both follow Status, so error is null exactly when the status is 200.
      return Results.Json(new { success = result.Status == 200, registrationNumber = result.RegistrationNumber, certificateRequired = false, message = result.Message, error = result.Status == 200 ? null : result.Message }, statusCode: result.Status);
    }).RequireRateLimiting("login");
  }
}

internal sealed record WebLicenseRegistration(string Number, DateTimeOffset CreatedAtUtc);
internal sealed record StoredLicenseRegistration(string Number, BrivoVel.Contracts.WebPlatformSozlesmeOnayi[] Agreements);
