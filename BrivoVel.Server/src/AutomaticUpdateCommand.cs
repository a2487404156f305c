/*
 * Runs one updater command for the Web App site, selected by command-line switches, and returns a
 * process exit code. Every mode first needs "--update-host" with a marker path; the host is loaded
 * from that path and the working directory moves to its state root. A tick is handed to the update
 * agent. A migrate checks an authorized run, its version-update rights and an admin identity, then
 * updates the databases. A recover, run by a local Windows administrator, releases the installed
 * version and marks the run Recovered. Any exception is reported on a best-effort basis and gives
 * exit code 2; success gives 0.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrivoVel.Server;

internal static class AutomaticUpdateCommand
{
    internal static async Task<int> Run(string[] args, IConfiguration config, ErpDatabaseSettings settings)
    {
        // Stays null until the marker has loaded, so failures before that point skip the local
        // error log in the catch block.
        AutomaticUpdateHost? failureHost = null;
        try
        {
            var hostIndex = Array.IndexOf(args, "--update-host");
            // The switch must be followed by a value; if "--update-host" is the last argument,
            // hostIndex + 1 equals args.Length and this throws.
            if (hostIndex < 0 || hostIndex + 1 >= args.Length) throw new ArgumentException("Güncelleyici sunucu tanımı verilmedi.");
            var marker = Path.GetFullPath(args[hostIndex + 1]);
            var host = AutomaticUpdateHost.Load(marker);
            failureHost = host;
            // From here on, relative paths resolve under the state root.
            Directory.SetCurrentDirectory(host.Settings.StateRoot);
            var store = new AutomaticUpdateStore(settings);
            var companies = new SqlCompanyCatalog(settings);
            // Tick is checked before the other modes, so it wins when several mode switches are
            // present.
            if (args.Contains("--automatic-update-tick"))
                return await new AutomaticUpdateAgent(settings, config, store, companies, host, marker).Tick(CancellationToken.None);
            var migrateIndex = Array.IndexOf(args, "--automatic-update-migrate");
            if (migrateIndex >= 0)
            {
                var runId = Guid.Parse(args[migrateIndex + 1]);
                // Matches the run only while its status is 'Migrating'; exactly one row is
                // required.
                var rows = await store.Read("SELECT AuthorizedBy,PolicySnapshot FROM dbo.WebUpdateRun WHERE Id=@id AND Status='Migrating'",
                    default, ("@id", runId));
                // Three pieces of evidence must agree: the database row, the host marker file and
                // an app_offline.htm page in the site root.
                if (rows.Count != 1 || !File.Exists(host.Marker) || !File.Exists(Path.Combine(host.Settings.SiteRoot, "app_offline.htm")))
                    throw new ArgumentException("Yetkilendirilmiş bakım işlemi bulunamadı.");
                using var markerJson = JsonDocument.Parse(File.ReadAllText(host.Marker));
                // Ties the marker to this run, so a marker left by a different run is rejected.
                if (markerJson.RootElement.GetProperty("runId").GetGuid() != runId)
                    throw new ArgumentException("Bakım kimliği uyuşmuyor.");
                using var policyRights = JsonDocument.Parse((string)rows[0]["PolicySnapshot"]);
                // The policy snapshot must hold versionUpdateEnd in yyyy-MM-dd form and a
                // publishedAt value; if either is missing or unparseable, the version-denied
                // exception is thrown.
                if (!policyRights.RootElement.TryGetProperty("versionUpdateEnd", out var rightsEndElement)
                    || !DateOnly.TryParseExact(rightsEndElement.GetString(), "yyyy-MM-dd", out var versionUpdateEnd)
                    || !policyRights.RootElement.TryGetProperty("publishedAt", out var markerPublishedAt))
                    throw new AutomaticUpdateVersionDeniedException("Versiyon güncelleme tarihi kanıtı eksik.");
                // Rights are judged against the current UTC time and the publish time taken from
                // the snapshot; a denial carries the evaluator's reason.
                var rights = AutomaticUpdateVersionRights.Evaluate(versionUpdateEnd, DateTimeOffset.UtcNow,
                    markerPublishedAt.GetDateTimeOffset());
                if (!rights.Allowed) throw new AutomaticUpdateVersionDeniedException(rights.Reason);
                var identity = await new ErpIdentityService(settings, new LegacyPasswordVerifier(config))
                    .FindAsync(Convert.ToInt32(rows[0]["AuthorizedBy"]));
                // A null identity also fails this check, because null?.Admin is not true.
                if (identity?.Admin != true) throw new ErpAccessDeniedException();
                var service = new FirstInstallStore(settings, new FirstInstallCatalog(), NullLogger<FirstInstallStore>.Instance);
                var migration = await service.Update(identity, companies, CancellationToken.None,
                    progress: progress =>
                    {
                        Console.WriteLine("Web App: " + progress.Message);
                        return Task.CompletedTask;
                    });
                // The result is read back as JSON only to get its "partial" flag; a partial
                // migration counts as a failure and ends with exit code 2.
                using var result = JsonSerializer.SerializeToDocument(migration);
                if (result.RootElement.GetProperty("partial").GetBoolean())
                    throw new ArgumentException("Bütün veritabanları güncellenmedi.");
                return 0;
            }
            var recovery = Array.IndexOf(args, "--automatic-update-recover");
            if (recovery >= 0)
            {
                // On a non-Windows system the first test short-circuits, so the role check is
                // never attempted there.
                if (!OperatingSystem.IsWindows() || !new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                    throw new ArgumentException("Kurtarma onayı yerel Windows yöneticisi gerektirir.");
                // Lease returns null while another update holds it; the lease is disposed only
                // after every recovery step below has finished.
                await using var recoveryLease = await store.Lease() ??
                    throw new ArgumentException("Etkin güncelleme sürerken kurtarma başlatılamaz.");
                var runId = Guid.Parse(args[recovery + 1]);
                if (!args.Contains("--confirm-recovery"))
                    throw new ArgumentException("Yerel geri yükleme incelendikten sonra --confirm-recovery gereklidir.");
                // Only runs not yet in a terminal or retry-allowed status can be recovered; if no
                // row matches, the next line throws.
                var pending = await store.Read("SELECT Version FROM dbo.WebUpdateRun WHERE Id=@id AND Status NOT IN('Succeeded','Failed','Recovered','RetryAllowed')",
                    default, ("@id", runId));
                var run = pending.SingleOrDefault() ?? throw new ArgumentException("İnceleme bekleyen işlem bulunamadı.");
                // SQL restore is never automatic. Release the active version before inspection.
                var version = host.Installed();
                // Records the currently installed version as released and flags the release as
                // recovered.
                AutomaticUpdateHost.Atomic(host.Release, new { version, runId, site = "Web App", recovered = true });
                var offlinePage = Path.Combine(host.Settings.SiteRoot, "app_offline.htm");
                if (File.Exists(offlinePage))
                {
                    // A maintenance page that does not mention this run id is left in place and
                    // the recovery aborts; a missing page is accepted.
                    if (!File.ReadAllText(offlinePage).Contains(runId.ToString(), StringComparison.Ordinal))
                        throw new ArgumentException("Bakım sayfası başka işleme ait.");
                    File.Delete(offlinePage);
                }
                // Pool recycle, health check and marker clearing all come before the state update,
                // so a failed health check leaves the run unmarked and goes to the catch path.
                await host.Pool(true);
                await host.Health(runId, version);
                host.Clear(runId);
                await store.State(runId, "Recovered", "Yerel yönetici kurtarmayı doğruladı. Otomatik SQL geri yüklemesi yapılmadı.");
                await store.QueueCompleted();
                return 0;
            }
            throw new ArgumentException("Güncelleme komutu geçersiz.");
        }
        catch (Exception ex)
        {
            // Each reporting step has its own empty catch, so a failure while reporting cannot
            // replace the exit code 2.
            try
            {
                if (failureHost is not null)
                {
                    var error = Path.Combine(failureHost.Settings.StateRoot, "agent-errors.jsonl");
                    // Rotation happens once the log passes 5,000,000 bytes: the file becomes
                    // ".previous", replacing any older copy.
                    if (File.Exists(error) && new FileInfo(error).Length > 5_000_000) File.Move(error, error + ".previous", true);
                    // Only the type name, SQL number and HTTP status are logged, not the exception
                    // message.
                    await File.AppendAllTextAsync(error, JsonSerializer.Serialize(new
                    {
                        occurredAt = DateTimeOffset.UtcNow,
                        site = "Web App", errorType = ex.GetType().Name,
                        sqlNumber = (ex as SqlException)?.Number,
                        httpStatus = (int?)(ex as HttpRequestException)?.StatusCode
                    }) + Environment.NewLine);
                }
            }
            catch { }
            try
            {
                var store = new AutomaticUpdateStore(settings);
                // Tick failures are also recorded as a control failure, for example "... Hata
                // türü: HttpRequestException · HTTP 503".
                if (args.Contains("--automatic-update-tick")) await store.ControlFailure("Güncelleme kontrolü tamamlanamadı. Hata türü: " + ex.GetType().Name + (ex is HttpRequestException hr ? " · HTTP " + (int?)(hr.StatusCode) : "") + (ex is SqlException sx ? " · SQL " + sx.Number : ""));
                await store.Execute("UPDATE dbo.WebUpdatePolicy SET LastAgentError=@error WHERE Id=1", default,
                    ("@error", "Web App: Güncelleyici durdu. Hata türü: " + ex.GetType().Name + (ex is SqlException s ? " · SQL " + s.Number : "")));
            }
            catch { }
            Console.Error.WriteLine("Web App: Otomatik güncelleme işlemi durdu. ErrorType=" + ex.GetType().Name + (ex is SqlException ? " SqlNumber=" + ((SqlException)ex).Number : ""));
            return 2;
        }
    }
}
