/*
 * Serves the admin-only HTTP endpoints for the automatic update policy: viewing and saving the
 * policy, browsing past update runs and their notification mails, acknowledging the post-update
 * login notice, and requesting retries. Map binds each route to a service method wrapped in
 * Result, which turns known exception types into problem responses. Every service method first
 * calls Demand to load the active user and reject non-admins. Mutating calls also compare a
 * client-sent scope string with Scope, to catch a session whose user or company changed. Calendar
 * eligibility is checked per company database against today's date in the Europe/Istanbul zone.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class AutomaticUpdateService
{
  FormMenu menu;
  ErpDatabaseSettings settings;
  SqlCompanyCatalog companies;
  AutomaticUpdateStore store;
  internal const string Code = "99-022";

  public AutomaticUpdateService(FormMenu menu, ErpDatabaseSettings settings, SqlCompanyCatalog companies, AutomaticUpdateStore store)
  {
    this.menu = menu; this.settings = settings; this.companies = companies; this.store = store;
  }

  /// <summary>
  /// Loads the menu state first so that AktifKullanici reflects the current session. A null user,
  /// or an Admin value of false or null, throws ErpAccessDeniedException, which Result maps to 403.
  /// </summary>
  async Task Demand(CancellationToken ct)
  {
    await menu.YukleAsync(ct);
    if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
  }

  /// <summary>
  /// Joins the active user id and company id, e.g. user 7 in company 3 gives "7:3". It assumes
  /// Demand has already loaded the menu and that a company is selected.
  /// </summary>
  string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";

  /// <summary>
  /// Collects the names of admin users whose Email is rejected by ReportMailTransport.Parse with an
  /// ArgumentException. A null email is parsed as an empty string, and a missing name falls back to
  /// "Admin". Other exception types propagate to the caller.
  /// </summary>
  async Task<string[]> MailWarnings(CancellationToken ct)
  {
    var warnings = new List<string>();
    foreach (var r in await store.Read("SELECT AdiSoyadi,Email FROM dbo.Kullanicilar WHERE AdminYetki=1", ct))
      try { ReportMailTransport.Parse(Convert.ToString(r["Email"]) ?? ""); }
      catch (ArgumentException) { warnings.Add(Convert.ToString(r["AdiSoyadi"]) ?? "Admin"); }
    return warnings.ToArray();
  }

  /// <summary>
  /// Returns the ids of companies whose own database holds at least one active calendar for the
  /// company's sector code. That calendar must be valid today and have either regular hours or a
  /// non-closed exception with hours. Each company gets its own connection, which is disposed at
  /// the end of its loop iteration.
  /// </summary>
  internal static async Task<int[]> Scheduled(ErpDatabaseSettings settings, SqlCompanyCatalog companies, CancellationToken ct)
  {
    var ids = new List<int>();
    // Uses the Istanbul calendar date so validity bounds follow local days. For example, 21:30 UTC
    // already falls on the next day in Istanbul at UTC+3.
    var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date;
    foreach (var item in await companies.ListAsync(ct))
    {
      var resolved = await companies.ResolveAsync(item.Id, ct);
      using var connection = new SqlConnection(resolved.ConnectionString);
      await connection.OpenAsync(ct);
      var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(1) t.Id FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company AND t.Aktif=1 AND t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today) AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat s ON s.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0))",
        settings.CommandTimeoutSeconds, ct, ("@company", resolved.SectorCode), ("@today", today));
      if (rows.Count > 0) ids.Add(item.Id);
    }
    return ids.ToArray();
  }

  /// <summary>
  /// Lists every calendar of each company, ordered by code. hasHours repeats Scheduled's date and
  /// hours test but leaves out the Aktif filter, which is reported separately as active. An
  /// inactive calendar can therefore still show hasHours as 1.
  /// </summary>
  internal async Task<object[]> Choices(CancellationToken ct)
  {
    var result = new List<object>();
    foreach (var item in await companies.ListAsync(ct))
    {
      var resolved = await companies.ResolveAsync(item.Id, ct);
      using var connection = new SqlConnection(resolved.ConnectionString);
      await connection.OpenAsync(ct);
      var calendars = await SqlRowReader.Read(connection, null, "SELECT t.Id id,t.Kod code,t.Ad name,t.Aktif active,CAST(CASE WHEN t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today) AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat es ON es.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0)) THEN 1 ELSE 0 END AS bit) hasHours FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company ORDER BY t.Kod",
        settings.CommandTimeoutSeconds, ct, ("@company", resolved.SectorCode), ("@today", TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date));
      // The anonymous property names become the JSON field names the client receives.
      result.Add(new { id = item.Id, code = item.Code, name = item.Name, year = item.Year, calendars });
    }
    return result.ToArray();
  }

  /// <summary>
  /// Builds the whole page state in one response: the policy and its version as signature, company
  /// and calendar choices, scheduled company ids, admin mail warnings, the agent status row Id=1,
  /// the last 30 runs by start time and the last 100 mails by id.
  /// </summary>
  internal async Task<object> Open(CancellationToken ct)
  {
    await Demand(ct);
    var p = await store.Policy(ct);
    var scope = Scope; var policy = p.Policy; var signature = p.Version; var companyChoices = await Choices(ct);
    var scheduled = await Scheduled(settings, companies, ct);
    var warnings = await MailWarnings(ct);
    var policyState = await store.Read("SELECT LastAgentAt,LastCheckedAt,NextCheckAt,LastAgentError FROM dbo.WebUpdatePolicy WHERE Id=1", ct);
    var runs = await store.Read("SELECT TOP(30) Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo FROM dbo.WebUpdateRun ORDER BY StartedAt DESC", ct);
    var mails = await store.Read("SELECT TOP(100) RunId,Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail ORDER BY Id DESC", ct);
    return new { scope, policy, signature, companyChoices, scheduled, warnings, policyState, runs, mails };
  }

  internal async Task<object> History(string from, string to, string status, CancellationToken ct)
  {
    await Demand(ct);
    // Both dates must be yyyy-MM-dd, and end must not be before start. DateOnly.MaxValue is
    // refused because end.AddDays(1) below would overflow.
    if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(to, "yyyy-MM-dd", out var end) || end < start || end == DateOnly.MaxValue) throw new CardRuleException("Geçerli tarih aralığı seçiniz.");
    var z = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
    // The inclusive day range becomes a half-open UTC interval starting at local midnight. If from
    // equals to, the window covers 24 hours, from the previous day's 21:00 UTC at UTC+3. An empty
    // or null status matches every status.
    var rows = await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message FROM dbo.WebUpdateRun WHERE StartedAt>=@from AND StartedAt<@to AND (@status='' OR Status=@status) ORDER BY StartedAt DESC", ct,
      ("@from", TimeZoneInfo.ConvertTimeToUtc(start.ToDateTime(TimeOnly.MinValue), z)), ("@to", TimeZoneInfo.ConvertTimeToUtc(end.AddDays(1).ToDateTime(TimeOnly.MinValue), z)), ("@status", status ?? ""));
    return new { runs = rows };
  }

  internal async Task<object> Detail(Guid id, CancellationToken ct)
  {
    await Demand(ct);
    var found = await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo,StepLog,AuthorizedBy FROM dbo.WebUpdateRun WHERE Id=@id", ct, ("@id", id));
    // Zero matching rows becomes a 404 through CardRuleException's status, which Result passes on.
    if (found.Count != 1) throw new CardRuleException("Güncelleme kaydı bulunamadı.", 404);
    var run = found[0];
    var mails = await store.Read("SELECT Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail WHERE RunId=@id ORDER BY Id", ct, ("@id", id));
    return new { run, mails };
  }

  internal async Task<object> LoginNotice(CancellationToken ct)
  {
    await Demand(ct);
    var scope = Scope;
    // Only the single latest succeeded and finished run is considered, with ties broken by
    // StartedAt and then Id. It is returned only if the current user id is not among the
    // AdminAcknowledgements array values. TRY_CONVERT keeps non-integer entries from matching. If
    // there is no such run, update is null.
    var rows = await store.Read(@"SELECT Id,Version,FinishedAt,Message FROM (SELECT TOP(1) Id,Version,FinishedAt,Message,AdminAcknowledgements FROM dbo.WebUpdateRun WHERE Status='Succeeded' AND FinishedAt IS NOT NULL ORDER BY FinishedAt DESC,StartedAt DESC,Id DESC) r WHERE NOT EXISTS(SELECT 1 FROM OPENJSON(r.AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)",
      ct, ("@user", menu.AktifKullanici!.Id));
    return new { scope, update = rows.SingleOrDefault() };
  }

  internal async Task<object> AcknowledgeNotice(AutomaticUpdateRetry input, CancellationToken ct)
  {
    await Demand(ct);
    // A scope mismatch means the session changed since the page loaded, so the call is refused
    // with 409.
    if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
    // Appends the user id only when the run is succeeded and not yet acknowledged by this user, so
    // repeated calls add no duplicates. When no row matches, the response still reports ok.
    await store.Execute("UPDATE dbo.WebUpdateRun SET AdminAcknowledgements=JSON_MODIFY(AdminAcknowledgements,'append $',@user) WHERE Id=@id AND Status='Succeeded' AND FinishedAt IS NOT NULL AND NOT EXISTS(SELECT 1 FROM OPENJSON(AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)", ct,
      ("@id", input.RunId), ("@user", menu.AktifKullanici!.Id)); return new { ok = true };
  }

  /// <summary>
  /// Validates the policy against the current company ids and the currently scheduled ones. It then
  /// opens every bound calendar in its company database before store.Save records the change with
  /// the user's id and display name.
  /// </summary>
  internal async Task<object> Save(AutomaticUpdatePolicySave input, CancellationToken ct)
  {
    await Demand(ct);
    if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
    var available = (await companies.ListAsync(ct)).Select(c => c.Id);
    var scheduled = await Scheduled(settings, companies, ct);
    AutomaticUpdatePolicyRules.Validate(input.Policy, available, scheduled);
    foreach (var binding in input.Policy.Calendars)
    {
      var resolved = await companies.ResolveAsync(binding.CompanyId, ct);
      using var connection = new SqlConnection(resolved.ConnectionString);
      await connection.OpenAsync(ct);
      var calendar = await new BusinessHoursStore(connection, settings.CommandTimeoutSeconds, resolved.SectorCode).Open(binding.CalendarId, null, ct);
      // When the policy is enabled, each bound calendar must have hours for today's Istanbul date.
      // A disabled policy skips this check but still opens every calendar.
      if (input.Policy.Enabled && !AutomaticUpdateSchedule.HasHours(calendar.Item1, DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date))) throw new CardRuleException("Güncelleme için bütün şirketlerin etkin takvimleri seçilmelidir.");
    }
    await store.Save(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
    return new { ok = true };
  }

  /// <summary>
  /// The service is injected per request. Retry and retry-mail share one method and differ only in
  /// the mail flag.
  /// </summary>
  internal static void Map(WebApplication app)
  {
    app.MapGet("/api/automatic-updates/login-notice", (AutomaticUpdateService s, CancellationToken ct) => Result(() => s.LoginNotice(ct)));
    app.MapPost("/api/automatic-updates/acknowledge-notice", (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.AcknowledgeNotice(input, ct)));
    app.MapGet("/api/automatic-updates/history", (string from, string to, string status, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.History(from, to, status, ct)));
    app.MapGet("/api/automatic-updates/runs/{id:guid}", (Guid id, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.Detail(id, ct)));
    app.MapGet("/api/automatic-updates", (AutomaticUpdateService s, CancellationToken ct) => Result(() => s.Open(ct)));
    app.MapPost("/api/automatic-updates/save", (AutomaticUpdatePolicySave input, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
    app.MapPost("/api/automatic-updates/retry", (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.Retry(input, false, ct)));
    app.MapPost("/api/automatic-updates/retry-mail", (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => Result(() => s.Retry(input, true, ct)));
  }

  /// <summary>
  /// Passes the run id and mail flag to the store, together with the requesting user's id and
  /// display name.
  /// </summary>
  internal async Task<object> Retry(AutomaticUpdateRetry input, bool mail, CancellationToken ct)
  {
    await Demand(ct);
    if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
    await store.Retry(input.RunId, mail, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
    return new { ok = true };
  }

  /// <summary>
  /// Maps known failures to problem responses. CardRuleException supplies its own status.
  /// ArgumentException messages are shown as given, while cryptographic and format errors get a
  /// generic 400. SQL errors 207 and 208 (invalid column or object name) ask for a database update.
  /// Any other exception propagates.
  /// </summary>
  static async Task<IResult> Result(Func<Task<object>> action)
  {
    try { return Results.Ok(await action()); }
    catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Otomatik güncelleme yönetimi yalnız admin kullanıcılar içindir."); }
    catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
    catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
    catch (Exception exception) when (exception is ArgumentException or System.Security.Cryptography.CryptographicException or FormatException)
    { return Results.Problem(statusCode: 400, detail: exception is ArgumentException ? exception.Message : "Açık imza anahtarı veya veri biçimi geçersiz."); }
    catch (SqlException exception) { return Results.Problem(statusCode: 409, detail: exception.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : $"Güncelleme ayarları kaydedilemedi. SQL hata kodu: {exception.Number}"); }
  }
}
