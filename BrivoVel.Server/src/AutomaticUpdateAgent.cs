/*
 * Runs one pass of an unattended web-application updater. Under a store lease it recovers from
 * interrupted earlier runs and retries queued notification mail. When the stored policy is enabled
 * and a maintenance window is open, it downloads a signed release, backs up the databases, swaps
 * the site folder, migrates it and health-checks it. Tick drives the sequence and writes each
 * phase as the run's status in dbo.WebUpdateRun, so a later Tick can tell from the last status how
 * far an interrupted run got. Policy, company scope, window and version rights are checked again
 * before the irreversible steps. Four local flags record which steps happened, so the failure path
 * undoes only those.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Server;

internal class AutomaticUpdateAgent
{
    ErpDatabaseSettings settings;
    Microsoft.Extensions.Configuration.IConfiguration configuration;
    AutomaticUpdateStore store;
    SqlCompanyCatalog companies;
    AutomaticUpdateHost host;
    /// <summary>
    /// Path handed to host.Migrate during the migration phase.
    /// </summary>
    string hostFile;
    /// <summary>
    /// Optional HttpClient source; when null, Tick builds a client with redirects disabled and a
    /// 15-minute timeout.
    /// </summary>
    Func<HttpClient>? httpFactory;

    public AutomaticUpdateAgent(ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, AutomaticUpdateStore store, SqlCompanyCatalog companies, AutomaticUpdateHost host, string hostFile, Func<HttpClient>? httpFactory = null) { this.settings = settings; this.configuration = config; this.store = store; this.companies = companies; this.host = host; this.hostFile = hostFile; this.httpFactory = httpFactory; }

    /// <summary>
    /// Returns 0 when nothing needs an operator (including no lease, disabled policy, no newer
    /// version or a successful run), and 2 when a run failed, was blocked or needs attention.
    /// Checks that throw before the run row is inserted (publisher key, admin account, policy
    /// validation, window, manifest) propagate to the caller with no run row written.
    /// </summary>
    internal async Task<int> Tick(CancellationToken ct)
    {
        // A null lease means no lease was obtained, so this pass does nothing; the lease
        // connection is held until Tick returns and is checked again with AssertLease before the
        // critical steps.
        await using SqlConnection? lease = await store.Lease(ct);
        if (lease is null)
            return 0;
        await store.Execute("UPDATE dbo.WebUpdatePolicy SET LastAgentAt=SYSUTCDATETIME() WHERE Id=1", ct);
        // The marker file names a run whose maintenance lock is still present; if that run is
        // recorded as Succeeded, a passing health check clears the lock, otherwise the run is
        // flagged and the pass stops.
        if (File.Exists(host.Marker))
        {
            using JsonDocument marker = JsonDocument.Parse(File.ReadAllText(host.Marker));
            Guid prior = marker.RootElement.GetProperty("runId").GetGuid();
            List<Dictionary<string, object?>> previous = await store.Read("SELECT Version FROM dbo.WebUpdateRun WHERE Id=@id AND Status='Succeeded'", ct, ("@id", prior));
            if (previous.Count == 1) { try { await host.Health(prior, (string)previous[0]["Version"]!, ct); host.Clear(prior); } catch { await store.State(prior, "NeedsAttention", "Tamamlanmış kayıt sonrası bakım kilidi sağlıkla doğrulanamadı; yerel inceleme gerekir.", ct); return 2; } }
        }
        foreach (var stale in await store.Read("SELECT Id,Status FROM dbo.WebUpdateRun WHERE Status NOT IN('Succeeded','Failed','NeedsAttention','Recovered','RetryAllowed','Blocked')", ct))
        {
            // Runs interrupted before Draining never touched the site, so they are plainly Failed;
            // any later status may have left the site offline, half-switched or half-migrated, so
            // it needs a local administrator.
            bool beforePromotion = stale["Status"] as string is "Checking" or "CheckingEligibility" or "Downloading";
            await store.State((Guid)stale["Id"]!, beforePromotion ? "Failed" : "NeedsAttention", beforePromotion ? "İndirme/kontrol sırasında güncelleyici kesildi; kurulum başlatılmadı." : "Güncelleyici kesintisi tespit edildi. Bakım/kurulum ve yedekler yerel yönetici tarafından kontrol edilmelidir.", ct);
        }
        // Mail rows left in Sending by an interrupted Deliver go back to Pending, or to Failed
        // once they have used 5 attempts.
        await store.Execute("UPDATE dbo.WebUpdateMail SET Status=CASE WHEN Attempts>=5 THEN 'Failed' ELSE 'Pending' END WHERE Status='Sending'", ct);
        await Notify(ct);
        (AutomaticUpdatePolicy policy, string fingerprint, int authorizedBy) = await store.Policy(ct);
        if (!policy.Enabled) return 0;
        // The policy's public key must match the fingerprint pinned in the host settings, so a key
        // changed in the database alone cannot authorize packages.
        if (!string.Equals(host.Settings.PublisherKeySha256, AutomaticUpdatePackage.PemFingerprint(policy.PublicKeyPem), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Yayıncı açık anahtarı Windows güncelleyicisinde sabitlenmiş anahtarla uyuşmuyor.");
        // Any run still in NeedsAttention blocks all new updates until it is resolved.
        if ((await store.Read("SELECT TOP(1) Id FROM dbo.WebUpdateRun WHERE Status='NeedsAttention'", ct)).Count > 0) return 2;
        var account = await store.Read("SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id AND AdminYetki=1", ct, ("@id", authorizedBy));
        if (account.Count != 1) throw new ArgumentException("Otomatik güncellemeyi yetkilendiren ERP admin hesabı artık geçerli değil.");
        IReadOnlyList<CompanyChoice> all = await companies.ListAsync(ct);
        int[] scheduled = await AutomaticUpdateService.Scheduled(settings, companies, ct);
        // Only calendars of companies that have business hours scheduled take part; for example
        // calendars for companies 1 and 2 with only 1 scheduled keep just company 1's calendar.
        AutomaticUpdatePolicy effective = policy with { Calendars = policy.Calendars.Where(b => scheduled.Contains(b.CompanyId)).ToArray() };
        AutomaticUpdatePolicyRules.Validate(effective, all.Select(c => c.Id), scheduled);
        // NextCheckAt throttles checks; it is only pushed 15 minutes ahead after the window is
        // confirmed open, so outside a window every Tick re-evaluates.
        if ((await store.Read("SELECT Id FROM dbo.WebUpdatePolicy WHERE Id=1 AND (NextCheckAt IS NULL OR NextCheckAt<=SYSUTCDATETIME())", ct)).Count == 0) return 0;
        UpdateMaintenanceWindow first = await Window(effective, ct);
        if (!first.Allowed) return 0;
        await store.Execute(
            "UPDATE dbo.WebUpdatePolicy SET LastCheckedAt=SYSUTCDATETIME(),NextCheckAt=DATEADD(minute,15,SYSUTCDATETIME()),LastAgentError=NULL WHERE Id=1", ct);
        using HttpClient http = httpFactory?.Invoke() ??
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        using HttpResponseMessage descriptor = await http.GetAsync(AutomaticUpdatePackage.Https(policy.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, ct);
        // The manifest is capped at 200,000 bytes before it is parsed.
        descriptor.EnsureSuccessStatusCode(); await using Stream descriptorStream = await descriptor.Content.ReadAsStreamAsync(ct); using MemoryStream bytes = new(); await CopyBounded(descriptorStream, bytes, 200_000, ct);
        SignedUpdateEnvelope envelope = JsonSerializer.Deserialize<SignedUpdateEnvelope>(bytes.ToArray(), AutomaticUpdateStore.Json) ?? throw new ArgumentException("Güncelleme bildirimi boş.");
        AutomaticUpdateManifest manifest = AutomaticUpdatePackage.Verify(envelope, policy.PublicKeyPem, DateTimeOffset.UtcNow);
        // An equal or older version ends the pass silently.
        if (!AutomaticUpdatePackage.IsNewer(host.Installed(), manifest.Version)) return 0;
        // Only Failed and Succeeded runs suppress a version, so a Blocked version is evaluated
        // again on later checks, while a Failed one is never retried automatically.
        if ((await store.Read("SELECT TOP(1) Id FROM dbo.WebUpdateRun WHERE Version=@version AND Status IN('Failed','Succeeded')", ct, ("@version", manifest.Version))).Count > 0) return 0;
        Guid run = Guid.NewGuid();
        // The snapshot stores the policy fingerprint and lists companies without a schedule; with
        // companies {1,2,3} and scheduled {1,3}, RequiredCompanies is [2].
        await store.Execute("INSERT dbo.WebUpdateRun(Id,Version,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot) VALUES(@id,@version,'CheckingEligibility',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,N'Versiyon güncelleme süresi kontrol ediliyor.',@policy)",
            ct, ("@id", run), ("@version", manifest.Version), ("@user", authorizedBy), ("@policy", JsonSerializer.Serialize(new { manifest.PublishedAt, Fingerprint = fingerprint, effective.Calendars, policy.NotificationCompanyId, RequiredCompanies = all.Select(c => c.Id).Except(scheduled).ToArray() }, AutomaticUpdateStore.Json)));
        // Each flag is set as its step begins or ends so the catch block knows what to undo: drain
        // lock, stopped pool, swapped folder, or a migration that may have changed data.
        bool drainAttempted=false,stopped=false,switched=false,migrating=false;
        try
        {
            await store.State(run, "CheckingEligibility", "Versiyon Güncelleme Sonu doğrulanıyor.", ct);
            DateOnly? versionEnd = await RequireVersion(manifest, ct);
            await store.State(run, "Downloading", $"Versiyon süresi geçerli; imzalı paket indiriliyor.", ct);
            // The staging folder is unique per run, and FileMode.CreateNew below fails instead of
            // overwriting an existing package.
            string staging = Path.Combine(host.Settings.StateRoot, run.ToString("N")); AutomaticUpdatePackage.EnsureSpace(staging, manifest.Size); Directory.CreateDirectory(staging); string package = Path.Combine(staging, "package.zip");
            using (HttpResponseMessage response = await http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode(); await using Stream input = await response.Content.ReadAsStreamAsync(ct); await using FileStream output = new(package, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                // The download may not exceed the manifest's declared size; the file's contents
                // are then checked by VerifyFile before extraction.
                await CopyBounded(input, output, manifest.Size, ct);
            }
            await AutomaticUpdatePackage.VerifyFile(package, manifest, ct);
            // Extraction is capped at 8,589,934,592 bytes (8 GiB).
            AutomaticUpdatePackage.Extract(package, host.Next(run), 8_589_934_592L, false);
            foreach (string file in new[] { "Server.dll", "Server.runtimeconfig.json", "wwwroot/index.html" })
                if (!File.Exists(Path.Combine(host.Next(run), file))) throw new ArgumentException("Paket eksiksiz web yayınını içermiyor.");
            string buildMetadata = Path.Combine(host.Next(run), "release-build.json");
            if (File.Exists(buildMetadata))
            {
                using JsonDocument build = JsonDocument.Parse(File.ReadAllText(buildMetadata));
                // A release-build.json is optional, but when present it must declare signed mode
                // and the same version as the signed manifest.
                if (build.RootElement.GetProperty("mode").GetString() != "signed" || build.RootElement.GetProperty("version").GetString() != manifest.Version) throw new ArgumentException("Paket otomatik kurulum sürümü/moduyla uyuşmuyor.");
            }
            (AutomaticUpdatePolicy drainedPolicy, string drainedFingerprint, _) = await store.Policy(ct);
            // The policy, scheduled companies and window are checked again after the download,
            // because they may have changed while it ran.
            if (drainedFingerprint != fingerprint || !drainedPolicy.Enabled) throw new ArgumentException("Güncelleme ayarları indirme sırasında değişti.");
            int[] scheduledNow = await AutomaticUpdateService.Scheduled(settings, companies, ct);
            if (!scheduled.ToHashSet().SetEquals(scheduledNow)) throw new ArgumentException("Çalışma saati tanımlı şirket kapsamı indirme sırasında değişti.");
            UpdateMaintenanceWindow windowBeforeStop = await Window(effective, ct);
            if (!windowBeforeStop.Allowed) throw new ArgumentException("İndirme sonrası bakım aralığı uygun değil; kurulum başlamadı.");
            using CancellationTokenSource shutdownBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // From here every step shares one budget of MinimumWindowMinutes, linked to the
            // caller's token, so a slow drain or backup cancels instead of running past the
            // window.
            shutdownBudget.CancelAfter(TimeSpan.FromMinutes(host.Settings.MinimumWindowMinutes));
            CancellationToken tx = shutdownBudget.Token;
            await store.AssertLease(lease, tx);
            await store.State(run, "Draining", "Etkin işlemlerin tamamlanması bekleniyor.", tx);
            // Set before Drain so that a drain which fails partway still has its lock cleared
            // during rollback.
            drainAttempted = true;
            await host.Drain(run, tx);
            (AutomaticUpdatePolicy boundaryPolicy, string drainedBoundary, _) = await store.Policy(tx);
            int[] scheduled2 = await AutomaticUpdateService.Scheduled(settings, companies, tx);
            // Draining can take a long time, so the same four conditions are checked once more
            // before the site goes offline.
            bool changed = drainedBoundary != fingerprint || !boundaryPolicy.Enabled || !scheduled.ToHashSet().SetEquals(scheduled2) || !(await Window(effective, tx)).Allowed;
            if (changed) throw new ArgumentException("İşlemler tamamlanırken ayar/takvim veya bakım aralığı değişti.");
            // Version rights are read again, and the confirmed end date is added to the run's
            // policy snapshot as yyyy-MM-dd.
            versionEnd = await RequireVersion(manifest, tx);
            await store.Execute("UPDATE dbo.WebUpdateRun SET PolicySnapshot=JSON_MODIFY(PolicySnapshot,'$.versionUpdateEnd',@end) WHERE Id=@id",
                tx, ("@id", run), ("@end", versionEnd!.Value.ToString("yyyy-MM-dd")));
            // The site is marked offline and its pool stopped before the backups, so no writes
            // land after them.
            host.Offline(run); await host.Pool(false, tx); stopped = true;
            await store.State(run, "BackingUp", "SQL yedekleri alınıyor ve doğrulanıyor.", tx);
            // Backups are taken before any file swap or migration; their descriptors travel with
            // the Preparing status.
            object[] backups = await Backup(run, tx);
            await store.State(run, "Preparing", "Dosyalar ve kullanıcı verileri hazırlanıyor.", tx, JsonSerializer.Serialize(backups, AutomaticUpdateStore.Json));
            host.Prepare(run);
            await store.AssertLease(lease, tx);
            // A last rights check with no window margin (RequireVersion passes
            // MinimumWindowMinutes) just before the folder swap.
            DemandVersion(versionEnd, manifest, TimeSpan.Zero);
            host.Switch(run); switched = true;
            // The previous application folder is recorded alongside the database backups as a
            // preserved component.
            await store.State(run, "Preparing", "Önceki uygulama klasörü korundu.", tx, JsonSerializer.Serialize(backups.Append(new { Component = "Application", Path = host.Previous(run), Preserved = true }), AutomaticUpdateStore.Json));
            AutomaticUpdateHost.Atomic(host.Release, new { version = manifest.Version, runId = run, component = "Web App" });
            await store.State(run, "Migrating", "Yeni sürümün veritabanı güncellemesi çalıştırılıyor.", tx);
            // migrating is set before Migrate starts, because even a failed migration may leave
            // partial database changes.
            migrating = true; await host.Migrate(run, hostFile, tx);
            await store.State(run, "HealthChecking", "Yeni sürüm başlatılıyor ve sağlık kontrolü yapılıyor.", tx);
            // Removing app_offline.htm and starting the pool brings the new build up, so stopped
            // is cleared before the health check.
            File.Delete(Path.Combine(host.Settings.SiteRoot, "app_offline.htm")); await host.Pool(true, tx); stopped = false;
            await host.Health(run, manifest.Version, tx);
            await store.AssertLease(lease, tx);
            await store.State(run, "Succeeded", "Güncelleme, veritabanı bakımı ve yeni sürüm sağlık kontrolü tamamlandı.", tx);
            host.Clear(run);
            await Notify(ct);
            return 0;
        }
        catch (Exception ex)
        {
            // For exceptions other than version denial and card rules, only the type name is
            // recorded, plus the SQL error number for SqlException.
            string message = "Güncelleme tamamlanamadı. " + (ex is AutomaticUpdateVersionDeniedException d ? d.Message : ex is CardRuleException card ? card.Message : "Hata türü: " + ex.GetType().Name) + ". " + (ex is SqlException sql ? "SQL kodu: " + sql.Number + ". " : "");
            // Once migration has started no automatic rollback is tried; the site stays offline
            // for a person to inspect.
            bool attention = migrating;
            if (!attention)
            {
                try
                {
                    // Rollback order matters: the failed build is moved aside to
                    // SiteRoot.failed-<run> before the preserved previous folder moves back into
                    // SiteRoot. If any rollback step throws, the run becomes NeedsAttention.
                    if (switched) { Directory.Move(host.Settings.SiteRoot, host.Settings.SiteRoot + ".failed-" + run.ToString("N")); Directory.Move(host.Previous(run), host.Settings.SiteRoot); }
                    if (drainAttempted) host.Clear(run);
                    if (stopped) await host.Pool(true, CancellationToken.None);
                }
                catch { attention = true; }
            }
            else
            {
                try
                {
                    // Puts the offline marker back if the health-check phase already removed it,
                    // then stops the pool; errors are ignored because the run is already headed
                    // for NeedsAttention.
                    if (!File.Exists(Path.Combine(host.Settings.SiteRoot, "app_offline.htm"))) host.Offline(run);
                    await host.Pool(false, CancellationToken.None);
                }
                catch { }
            }
            // CancellationToken.None ensures the outcome is recorded even after the caller or the
            // shutdown budget cancelled. The status is NeedsAttention, then Blocked for version
            // denial, otherwise Failed.
            await store.State(run, attention ? "NeedsAttention" : ex is AutomaticUpdateVersionDeniedException ? "Blocked" : "Failed", message + (attention ? "Bakım kapalı tutulur; kısmi DB değişiklikleri nedeniyle otomatik SQL geri yüklemesi yapılmaz. Yerel yönetici incelemesi gerekir." : ex is AutomaticUpdateVersionDeniedException ? "Önceki uygulama korundu; tarih sonraki uygun kontrolde yeniden değerlendirilir." : "Önceki uygulama korundu; başarısız sürüm tekrar otomatik denenmez."), CancellationToken.None);
            // A version denial is checked again only after 6 hours.
            if (ex is AutomaticUpdateVersionDeniedException)
                await store.Execute("UPDATE dbo.WebUpdatePolicy SET LastAgentError=@message,NextCheckAt=DATEADD(hour,6,SYSUTCDATETIME()) WHERE Id=1", CancellationToken.None, ("@message", message));
            await Notify(CancellationToken.None);
            return 2;
        }
    }

    /// <summary>
    /// Virtual so the entitlement lookup can be replaced; returns the version-update end date,
    /// which may be null.
    /// </summary>
    internal virtual Task<DateOnly?> VersionEnd(CancellationToken ct) => new AutomaticUpdateEntitlement(settings, configuration, host).Read(ct);

    /// <summary>
    /// Throws AutomaticUpdateVersionDeniedException with the evaluator's reason when the end date,
    /// the current time, the manifest's publish time and the window together do not allow
    /// installing.
    /// </summary>
    internal static void DemandVersion(DateOnly? end, AutomaticUpdateManifest manifest, TimeSpan window)
    {
        UpdateVersionDecision decision = AutomaticUpdateVersionRights.Evaluate(end, DateTimeOffset.UtcNow, manifest.PublishedAt, window);
        if (!decision.Allowed)
            throw new AutomaticUpdateVersionDeniedException(decision.Reason);
    }

    /// <summary>
    /// Any lookup failure except cancellation of this token becomes a version denial, so the run
    /// ends Blocked instead of Failed and is tried again later.
    /// </summary>
    async Task<DateOnly?> RequireVersion(AutomaticUpdateManifest manifest, CancellationToken ct)
    {
        DateOnly? end;
        try { end = await VersionEnd(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { throw new AutomaticUpdateVersionDeniedException("Versiyon Güncelleme Sonu merkezden doğrulanamadı; kurulum başlatılmadı."); }
        DemandVersion(end, manifest, TimeSpan.FromMinutes(host.Settings.MinimumWindowMinutes));
        return end;
    }

    internal virtual async Task<UpdateMaintenanceWindow> Window(AutomaticUpdatePolicy policy, CancellationToken ct)
    {
        // Today is taken as the Istanbul local date, and calendar hours are expanded in that zone.
        TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        List<UpdateWorkInterval> rows = new();
        foreach (UpdateCalendarBinding binding in policy.Calendars)
        {
            (string connection, string schema) = await companies.ResolveAsync(binding.CompanyId, ct);
            await using SqlConnection sql = new(connection);
            await sql.OpenAsync(ct);
            // Each calendar is read in its own serializable transaction on that company's database
            // and committed right away; only the loaded calendar is used after that.
            await using DbTransaction readTransaction = await sql.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            await using SqlTransaction tx = (SqlTransaction)readTransaction;
            (BusinessHoursCalendar source, _) = await new BusinessHoursStore(sql, settings.CommandTimeoutSeconds, schema).Open(binding.CalendarId, tx, ct);
            await tx.CommitAsync(ct);
            if (!AutomaticUpdateSchedule.HasHours(source, today)) throw new ArgumentException("Seçilen takvimin geçerli çalışma saati yok.");
            // Working intervals from 14 days before to 14 days after today are collected from
            // every selected calendar into one list.
            var expanded = AutomaticUpdateSchedule.Expand(source, today.AddDays(-14), today.AddDays(14), zone);
            if (expanded.Length == 0) throw new ArgumentException("Şirketin değerlendirme aralığında çalışma saati yok.");
            rows.AddRange(expanded);
        }
        // Evaluation uses the combined intervals with a one-hour value and the required minimum
        // window length.
        return AutomaticUpdateSchedule.Evaluate(DateTimeOffset.UtcNow, rows, TimeSpan.FromHours(1), TimeSpan.FromMinutes(host.Settings.MinimumWindowMinutes));
    }

    /// <summary>
    /// Backs up the system database and each company database once, verifies every backup file, and
    /// returns descriptors for the run status.
    /// </summary>
    internal virtual async Task<object[]> Backup(Guid run, CancellationToken ct)
    {
        List<string> connections = [settings.SystemConnectionString];
        foreach (var choice in await companies.ListAsync(ct)) connections.Add((await companies.ResolveAsync(choice.Id, ct)).Item1);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<object> backups = [];
        foreach (string cs in connections)
        {
            SqlConnectionStringBuilder builder = new(cs);
            // Companies that share a server and catalog are backed up only once; for example two
            // companies on "srv" with catalog "Erp" give one backup.
            if (!seen.Add(builder.DataSource + "\n" + builder.InitialCatalog)) continue;
            await using SqlConnection sql = new(cs); await sql.OpenAsync(ct);
            // The file name uses the first 16 hex characters of a SHA-256 of server and catalog,
            // so the name is stable per database within a run.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.DataSource + "\n" + builder.InitialCatalog))).Substring(0, 16);
            string path = Path.Combine(host.Settings.SqlBackupDirectory, "QuantumWeb-" + run.ToString("N") + "-" + hash + ".bak");
            // COPY_ONLY leaves the database's regular backup sequence untouched, and RESTORE
            // VERIFYONLY checks the written file; a closing bracket in the catalog name is doubled
            // to keep the identifier quoted. Each database gets up to 3600 seconds.
            await using SqlCommand backup = new("BACKUP DATABASE [" + builder.InitialCatalog.Replace("]", "]]") + "] TO DISK=@path WITH COPY_ONLY,CHECKSUM; RESTORE VERIFYONLY FROM DISK=@path WITH CHECKSUM;", sql) { CommandTimeout = 3600 };
            backup.Parameters.AddWithValue("@path", path); await backup.ExecuteNonQueryAsync(ct);
            backups.Add(new { Database = builder.InitialCatalog, Path = path, Preserved = true });
        }
        return [.. backups];
    }

    /// <summary>
    /// Queues completion mail and tries delivery; every failure is logged with its type name only
    /// and swallowed, so mail problems never change Tick's result.
    /// </summary>
    internal async Task Notify(CancellationToken ct)
    {
        try
        {
            await store.QueueCompleted(ct);
            await TryDeliver(ct);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("Web App: Bildirim kuyruğu bekliyor. ErrorType=" + ex.GetType().Name);
        }
    }

    internal async Task TryDeliver(CancellationToken ct)
    {
        using CancellationTokenSource emailBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Delivery gets at most 30 seconds per attempt, on top of the caller's token.
        emailBudget.CancelAfter(TimeSpan.FromSeconds(30));
        try { await Deliver(emailBudget.Token); }
        catch (Exception ex)
        {
            // Marks still-pending rows with a reason; if even that update fails it is ignored, so
            // only the console line remains.
            try { await store.Execute("UPDATE dbo.WebUpdateMail SET LastError=N'ERP SMTP tanımı/bağlantısı kullanılamadı; bildirim bekliyor.' WHERE Status='Pending'", CancellationToken.None); } catch { }
            await Console.Error.WriteLineAsync("Web App: Güncelleme bildirimi bekliyor. ErrorType=" + ex.GetType().Name);
        }
    }

    internal async Task Deliver(CancellationToken ct)
    {
        (AutomaticUpdatePolicy policy, _, _) = await store.Policy(ct);
        // Without a notification company there are no SMTP settings to use, so nothing is sent.
        if (policy.NotificationCompanyId is not int company) return;
        // Takes at most 30 due rows in Id order, including rows stuck in Sending that still have
        // attempts left.
        List<Dictionary<string, object?>> pending = await store.Read(
            "SELECT TOP(30) * FROM dbo.WebUpdateMail WHERE Status IN('Pending','Sending') AND Attempts<5 AND NextAttemptAt<=SYSUTCDATETIME() ORDER BY Id", ct);
        if (pending.Count == 0) return;
        (string smtpConnection, _) = await companies.ResolveAsync(company, ct);
        using SqlConnection sql = new(smtpConnection);
        await sql.OpenAsync(ct);
        ReportSmtpSettings smtp = await ErpMailSettings.Read(sql, settings.CommandTimeoutSeconds, ct);
        ReportMailTransport transport = new(configuration, null);
        foreach (Dictionary<string, object?> mail in pending)
        {
            long id = Convert.ToInt64(mail["Id"]);
            // The attempt is counted and the next attempt set 30 minutes ahead before sending. If
            // the process stops mid-send, the row stays Sending and Tick returns it to Pending.
            await store.Execute("UPDATE dbo.WebUpdateMail SET Status='Sending',Attempts=Attempts+1,LastAttemptAt=SYSUTCDATETIME(),NextAttemptAt=DATEADD(minute,30,SYSUTCDATETIME()) WHERE Id=@id", ct, ("@id", id));
            try
            {
                await transport.SendText(smtp, (string)mail["Recipient"]!, (string)mail["Subject"]!, (string)mail["Body"]!, ct);
                await store.Execute("UPDATE dbo.WebUpdateMail SET Status='Sent',SentAt=SYSUTCDATETIME(),LastError=NULL WHERE Id=@id", ct, ("@id", id));
            }
            catch (Exception ex) when (ex is SmtpException or OperationCanceledException or HttpRequestException)
            {
                // Only SMTP, cancellation and HTTP errors are handled here; the row returns to
                // Pending, or to Failed after 5 attempts. Any other exception leaves the row in
                // Sending and ends the loop.
                await store.Execute("UPDATE dbo.WebUpdateMail SET Status=CASE WHEN Attempts>=5 THEN 'Failed' ELSE 'Pending' END,LastError=N'SMTP kabulü doğrulanamadı; tekrar teslimde yinelenen ileti olasılığı vardır.' WHERE Id=@id", CancellationToken.None, ("@id", id));
            }
        }
    }

    /// <summary>
    /// Copies in 81,920-byte chunks and throws as soon as the running total exceeds max, before
    /// writing that chunk. Empty input writes nothing.
    /// </summary>
    internal static async Task CopyBounded(Stream input, Stream output, long max, CancellationToken ct)
    {
        byte[] buffer = new byte[81920]; long total = 0; int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            // With max 200,000 and full reads, the third chunk brings the total to 245,760, so the
            // copy throws after 163,840 bytes were written.
            if (total > max) throw new ArgumentException("İndirilen veri boyutu sınırı aşıldı.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }
}
