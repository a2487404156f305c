/*
 * Swaps a new release into an IIS-hosted site folder, and provides the in-app side that lets that
 * swap wait for running requests to finish. AutomaticUpdateHost checks its settings on load. It
 * then offers steps over one site root: writing a maintenance marker and polling the site until
 * nothing is in flight, stopping or starting the application pool, placing app_offline.htm,
 * filling a staged sibling folder with preserved data and configuration, swapping folders by
 * rename, running migrations in a child process, polling readiness, and removing marker and page.
 * AutomaticUpdateMaintenance runs inside the site, answering 503 once the marker exists and
 * counting every other non-health request. Both sides find the marker at
 * App_Data/Updates/maintenance.json under their root, and the run Guid written into marker and
 * page lets Clear remove only what the same run created.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Holds validated settings and the file-system, IIS and HTTP steps of one update; the virtual
/// members are the steps that reach outside the process.
/// </summary>
internal class AutomaticUpdateHost
{
    /// <summary>
    /// Replaced only through the constructor; after Load its SiteRoot and StateRoot are full paths
    /// with no trailing separator.
    /// </summary>
    AutomaticUpdateHostSettings instanceSetting;
    public AutomaticUpdateHost(AutomaticUpdateHostSettings settings) => instanceSetting = settings;
    internal AutomaticUpdateHostSettings Settings => instanceSetting;
    /// <summary>
    /// Same relative path as AutomaticUpdateMaintenance.Marker, so a marker written here is what
    /// the running site checks on each request.
    /// </summary>
    internal string Marker => Path.Combine(instanceSetting.SiteRoot, "App_Data", "Updates", "maintenance.json");
    internal string Release => Path.Combine(instanceSetting.SiteRoot, "App_Data", "Updates", "release.json");
    internal static AutomaticUpdateHost Load(string file)
    {
        // A JSON null deserializes to null and is turned into an ArgumentException rather than
        // flowing on.
        var deserialize = JsonSerializer.Deserialize<AutomaticUpdateHostSettings>(File.ReadAllText(file), AutomaticUpdateStore.Json) ?? throw new ArgumentException("Güncelleyici sunucu tanımı eksik.");
        // Trimming the trailing separator matters later: Next and Previous append a suffix to this
        // string, so "C:\sites\erp\" must become "C:\sites\erp" to yield the sibling
        // "C:\sites\erp.next-…".
        string siteRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deserialize.SiteRoot));
        string stateRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deserialize.StateRoot));
        string? siteRootParent = Path.GetDirectoryName(siteRoot);
        // The site root must have a parent, must not be a reparse point, and must not overlap the
        // state root in either direction. The SQL backup path must be absolute, web.config must
        // exist, the window must be 15–240 minutes, the drain timeout 30–1800 seconds, and a pool
        // name is required.
        if (siteRootParent is null || (new DirectoryInfo(siteRoot).Attributes & FileAttributes.ReparsePoint) != 0 ||
            siteRoot.StartsWith(stateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Path.IsPathFullyQualified(deserialize.SqlBackupDirectory) is false ||
            stateRoot.StartsWith(siteRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            stateRoot.Equals(siteRoot, StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(siteRoot, "web.config")) is false || deserialize.MinimumWindowMinutes is < 15 or > 240 ||
            deserialize.DrainTimeoutSeconds is < 30 or > 1800 || string.IsNullOrWhiteSpace(deserialize.ApplicationPool))
            throw new ArgumentException("IIS/güncelleyici klasörleri veya bakım süresi geçersiz.");
        string mode = Path.Combine(siteRoot, "release-build.json");
        // A build file whose "mode" is "preview" blocks automatic updates; a missing file is
        // accepted, and a file without "mode" throws KeyNotFoundException.
        if (File.Exists(mode)) { using var build = JsonDocument.Parse(File.ReadAllText(mode)); if (build.RootElement.GetProperty("mode").GetString() == "preview") throw new ArgumentException("Önizleme kurulumunda otomatik güncelleme etkinleştirilemez; önce imzalı başlangıç sürümü kurulmalıdır."); }
        var health = new Uri(deserialize.HealthUrl);
        if (health.UserInfo.Length > 0 || health.Query.Length > 0 || health.Fragment.Length > 0 || health.Scheme != "https" && (health.Scheme != "http" || !health.IsLoopback))
            throw new ArgumentException("Sağlık adresi HTTPS veya yerel HTTP olmalıdır.");
        // The result is discarded and both arguments are the same value, so only an exception the
        // call raises for this version string has any effect.
        _ = AutomaticUpdatePackage.IsNewer(deserialize.InstalledVersion, deserialize.InstalledVersion);
        Directory.CreateDirectory(stateRoot);
        // The stored settings carry the normalized roots, not the raw ones from the file.
        return new AutomaticUpdateHost(deserialize with { SiteRoot = siteRoot, StateRoot = stateRoot });
    }
    internal string Installed()
    {
        // Without release.json the version from the settings file is reported; with it, the
        // "version" property wins and must be present.
        if (!File.Exists(Release)) return instanceSetting.InstalledVersion;
        using var document = JsonDocument.Parse(File.ReadAllText(Release));
        return document.RootElement.GetProperty("version").GetString()!;
    }
    /// <summary>
    /// A sibling of the site root, not a child, so Switch can rename it into place on the same
    /// volume.
    /// </summary>
    internal string Next(Guid run) => instanceSetting.SiteRoot + ".next-" + run.ToString("N");
    internal string Previous(Guid run) => instanceSetting.SiteRoot + ".previous-" + run.ToString("N");
    /// <summary>
    /// Serializes to a uniquely named temporary file and then moves it over the target, so a reader
    /// sees either the old file or the complete new one.
    /// </summary>
    internal static void Atomic(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, AutomaticUpdateStore.Json));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Polls /health/update-drain once per second until the site reports zero active requests for
    /// this run or DrainTimeoutSeconds passes.
    /// </summary>
    internal virtual async Task Drain(Guid run, CancellationToken ct)
    {
        // An existing marker or offline page stops the run before anything is written, so one
        // run's files are never taken over by another.
        if (File.Exists(Marker) || File.Exists(Path.Combine(instanceSetting.SiteRoot, "app_offline.htm"))) throw new ArgumentException("Önceki bakım işareti mevcut; otomatik üzerine yazılmaz.");
        Atomic(Marker, new { runId = run, owner = "Web App", expiresAt = DateTimeOffset.UtcNow });
        using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        var until = DateTimeOffset.UtcNow.AddSeconds(instanceSetting.DrainTimeoutSeconds);
        while (DateTimeOffset.UtcNow < until)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(instanceSetting.HealthUrl), "/health/update-drain"));
            request.Headers.Add("X-Quantum-Update", run.ToString());
            using var response = await client.SendAsync(request, ct);
            // A non-success reply (404 when the site sees no marker, 403 on a run id mismatch)
            // throws at once instead of being retried.
            response.EnsureSuccessStatusCode();
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Requires the echoed runId to match, so a count reported for another marker does not
            // end the wait.
            if (body.RootElement.GetProperty("runId").GetGuid() == run && body.RootElement.GetProperty("active").GetInt32() == 0) return;
            await Task.Delay(1000, ct);
        }
        throw new TimeoutException("Etkin işlemler bitmedi; güncelleme ertelendi.");
    }
    /// <summary>
    /// Reads applicationHost.config directly and requires that the named site exists once and that
    /// the pool serves exactly one application, namely that site's root. The root virtual
    /// directory's physical path, with environment variables expanded, must equal SiteRoot ignoring
    /// case.
    /// </summary>
    internal void ValidateIis()
    {
        string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "config", "applicationHost.config");
        var document = System.Xml.Linq.XDocument.Load(config); var sites = document.Descendants("site").ToArray();
        var site = sites.SingleOrDefault(s => (string?)s.Attribute("name") == instanceSetting.SiteName) ?? throw new ArgumentException("IIS sitesi doğrulanamadı.");
        // Applications are collected across all sites, so a pool shared with any other site or
        // sub-application fails the check.
        var executions = sites.SelectMany(s => s.Elements("application")).Where(a => (string?)a.Attribute("applicationPool") == instanceSetting.ApplicationPool).ToArray();
        var root = site.Elements("application").SingleOrDefault(a => (string?)a.Attribute("path") == "/");
        var path = root?.Elements("virtualDirectory").SingleOrDefault(v => (string?)v.Attribute("path") == "/")?.Attribute("physicalPath")?.Value;
        if (executions.Length != 1 || !ReferenceEquals(executions[0], root) || path is null ||
            !Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).TrimEnd(Path.DirectorySeparatorChar).Equals(instanceSetting.SiteRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("IIS fiziksel klasörü veya havuz paylaşımı değişti. Kurulum iptal edildi.");
    }
    internal virtual async Task Pool(bool start, CancellationToken ct = default)
    {
        if (OperatingSystem.IsWindows() is false) throw new PlatformNotSupportedException("Otomatik kurulum Windows/IIS gerektirir.");
        // IIS is validated only before stopping; starting skips the check.
        if (!start) ValidateIis();
        string appCommand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "appcmd.exe");
        await Process(appCommand, [start ? "start" : "stop", "apppool", "/apppool.name:" + instanceSetting.ApplicationPool], null, ct);
    }
    internal void Offline(Guid run)
    {
        string path = Path.Combine(instanceSetting.SiteRoot, "app_offline.htm");
        // CreateNew throws if the page already exists, so an offline page from another run is not
        // overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        using var writer = new StreamWriter(stream);
        // The run id, written in its default hyphenated form, is what Clear later looks for before
        // deleting the page.
        writer.Write("<!doctype html><meta charset=\"utf-8\"><title>Quantum ERP Güncelleniyor</title><h1>Quantum ERP güncelleniyor</h1><p>Lütfen daha sonra yeniden deneyin.</p><!-- Web App " + run + " -->");
    }
    /// <summary>
    /// Expects the staged folder to exist already and app_offline.htm to be in the site root: the
    /// ACL copy and the final File.Copy both throw otherwise.
    /// </summary>
    internal void Prepare(Guid run)
    {
        string next = Next(run); if (OperatingSystem.IsWindows()) new DirectoryInfo(next).SetAccessControl(new DirectoryInfo(instanceSetting.SiteRoot).GetAccessControl());
        // App_Data is always preserved even when PreservePaths omits it; duplicates differing only
        // in case collapse to one.
        var preserve = (instanceSetting.PreservePaths ?? ["App_Data", "Log", "logs", "Uploads", "uploads", "wwwroot/uploads", "wwwroot/Uploads"]).Append("App_Data").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var item in preserve)
        {
            string full = Path.GetFullPath(Path.Combine(instanceSetting.SiteRoot, item));
            // Entries must be relative and resolve strictly below the site root, so "..\\data" or
            // "C:\\data" throws before anything is copied.
            if (Path.IsPathRooted(item) || !full.StartsWith(instanceSetting.SiteRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Korunacak veri klasörü uygulama kökü içinde olmalıdır.");
        }
        // Every top-level folder of the live site must either ship in the package or be the first
        // segment of a preserve entry; e.g. a local "Reports" folder absent from both raises a 400
        // CardRuleException naming it.
        foreach (var name in Directory.GetDirectories(instanceSetting.SiteRoot).Select(Path.GetFileName).OfType<string>().Where(n => !Directory.Exists(Path.Combine(next, n)) && !preserve.Any(p => p.Replace('\\', '/').Split('/')[0].Equals(n, StringComparison.OrdinalIgnoreCase))))
            throw new CardRuleException("Paket dışında kalan yerel klasör için PreservePaths tanımlayın: " + name, 400, null);
        // Preserved folders overwrite same-named files the package brought into the staged folder.
        foreach (var item in preserve) { string source = Path.Combine(instanceSetting.SiteRoot, item); if (Directory.Exists(source)) Copy(source, Path.Combine(next, item)); }
        // The live appsettings*.json files and web.config replace the package's copies, so
        // site-specific configuration carries over.
        foreach (var configuration in Directory.GetFiles(instanceSetting.SiteRoot, "appsettings*.json").Append(Path.Combine(instanceSetting.SiteRoot, "web.config")))
            if (File.Exists(configuration)) File.Copy(configuration, Path.Combine(next, Path.GetFileName(configuration)), true);
        // overwrite is false, so a package that itself contains app_offline.htm makes this throw;
        // the copy keeps the new folder offline after Switch.
        File.Copy(Path.Combine(instanceSetting.SiteRoot, "app_offline.htm"), Path.Combine(next, "app_offline.htm"), false);
    }
    internal static void Copy(string source, string destination)
    {
        // Refuses links at folder and file level, recursing through real subfolders only.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Dağıtım verisi yönlendirilmiş klasör içeriyor.");
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Dağıtım verisi bağlantı içeriyor.");
            // Called with the destination and each file's byte length before that file is copied.
            AutomaticUpdatePackage.EnsureSpace(destination, new FileInfo(file).Length);
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
        foreach (var child in Directory.GetDirectories(source)) Copy(child, Path.Combine(destination, Path.GetFileName(child)));
    }
    /// <summary>
    /// Two renames: the live folder goes to Previous, then Next takes its name; if the second
    /// fails, the first is undone and the error rethrown.
    /// </summary>
    internal void Switch(Guid run)
    {
        Directory.Move(instanceSetting.SiteRoot, Previous(run));
        try { Directory.Move(Next(run), instanceSetting.SiteRoot); }
        catch { Directory.Move(Previous(run), instanceSetting.SiteRoot); throw; }
    }
    internal virtual async Task Migrate(Guid run, string hostFile, CancellationToken ct)
    {
        // Runs whatever Server.dll now sits in the site root, so after Switch it is the new
        // release that migrates.
        await Process("dotnet", [Path.Combine(instanceSetting.SiteRoot, "Server.dll"), "--contentRoot", instanceSetting.SiteRoot, "--automatic-update-migrate", run.ToString(), "--update-host", hostFile], instanceSetting.SiteRoot, ct);
    }
    internal virtual async Task Health(Guid run, string version, CancellationToken ct = default)
    {
        using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
        // Up to 60 attempts one second apart, each with a 5-second client timeout, so the wait can
        // reach about six minutes.
        for (int index = 0; index < 60; index++)
        {
            try
            {
                using var response = await client.GetAsync(new Uri(new Uri(instanceSetting.HealthUrl), "/health/ready"), ct);
                response.EnsureSuccessStatusCode();
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var release = body.RootElement.GetProperty("release");
                // Ready only when status is "ready" and the reported release carries both this run
                // id and the expected version; an older process answering "ready" does not count.
                if (body.RootElement.GetProperty("status").GetString() == "ready" && release.GetProperty("runId").GetGuid() == run && release.GetProperty("version").GetString() == version) return;
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or KeyNotFoundException or OperationCanceledException) { ct.ThrowIfCancellationRequested(); }
            await Task.Delay(1000, ct);
        }
        throw new TimeoutException("Yeni sürüm sağlık kontrolünü geçemedi.");
    }
    /// <summary>
    /// Missing files are skipped, but a marker or page belonging to another run throws instead of
    /// being deleted; the marker is handled first.
    /// </summary>
    internal void Clear(Guid run)
    {
        if (File.Exists(Marker)) {
            using var document = JsonDocument.Parse(File.ReadAllText(Marker));
            if (document.RootElement.GetProperty("runId").GetGuid() != run) throw new ArgumentException("Bakım işareti başka işleme ait.");
            File.Delete(Marker);
        }
        string path = Path.Combine(instanceSetting.SiteRoot, "app_offline.htm");
        if (File.Exists(path)) { if (!File.ReadAllText(path).Contains(run.ToString(), StringComparison.Ordinal)) throw new ArgumentException("Bakım sayfası başka işleme ait."); File.Delete(path); }
    }
    internal static async Task Process(string executable, string[] arguments, string? cwd, CancellationToken ct)
    {
        ProcessStartInfo start = new(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }; if (cwd is not null) start.WorkingDirectory = cwd;
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Bakım işlemi başlatılamadı.");
        // Both pipes are drained concurrently with the wait so a chatty child cannot block on a
        // full buffer.
        var stdout = process.StandardOutput.ReadToEndAsync(ct); var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct); string output = await stdout; string error = await stderr; }
        catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); throw; }
        if (process.ExitCode != 0) throw new InvalidOperationException("Bakım alt işlemi başarısız. Çıkış kodu: " + process.ExitCode);
    }
}

/// <summary>
/// Maintenance gate inside the running site: pairs a per-request counter with the marker file the
/// updater writes.
/// </summary>
internal sealed class AutomaticUpdateMaintenance(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment hostEnvironment = environment;
    readonly object sync = new();
    /// <summary>
    /// Number of non-health requests currently past the gate; changed and read only under sync.
    /// </summary>
    int active;
    internal string Marker => Path.Combine(hostEnvironment.ContentRootPath, "App_Data", "Updates", "maintenance.json");
    internal async Task Invoke(Microsoft.AspNetCore.Http.HttpContext context, Microsoft.AspNetCore.Http.RequestDelegate next)
    {
        // Health paths bypass the gate and the counter, so drain and readiness probes work during
        // maintenance and never count as active.
        if (context.Request.Path.StartsWithSegments("/health")) { await next(context); return; }
        // Checking the marker and incrementing happen under the same lock the drain report reads,
        // so once the marker is visible no new request can raise the count.
        lock (sync) if (File.Exists(Marker)) context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable; else active++;
        // Relies on the status still being its default unless the line above set 503.
        if (context.Response.StatusCode == StatusCodes.Status503ServiceUnavailable)
        {
            context.Response.Headers.RetryAfter = "60";
            await context.Response.WriteAsJsonAsync(new { owner = "Web App", message = "Sistem güncelleniyor. Lütfen daha sonra yeniden deneyin." });
            return;
        }
        try { await next(context); } finally { lock (sync) active--; }
    }
    internal Microsoft.AspNetCore.Http.IResult Drain(Microsoft.AspNetCore.Http.HttpContext context)
    {
        // 404 when no marker exists; Drain in AutomaticUpdateHost treats that as a failure.
        if (!File.Exists(Marker)) return Microsoft.AspNetCore.Http.Results.NotFound(); using var document = JsonDocument.Parse(File.ReadAllText(Marker));
        // A missing or unparsable X-Quantum-Update header, or one not matching the marker's runId,
        // gets 403.
        if (!Guid.TryParse(context.Request.Headers["X-Quantum-Update"], out Guid run) || document.RootElement.GetProperty("runId").GetGuid() != run) return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status403Forbidden);
        lock (sync) return Microsoft.AspNetCore.Http.Results.Ok(new { owner = "Web App", active, runId = run });
    }
    /// <summary>
    /// At start no request is in flight, so a marker left by an update that stopped before taking
    /// the site offline would only keep every request out: it is dropped. While app_offline.htm
    /// stands the update still holds the site and the marker stays.
    /// </summary>
    internal void Recover()
    {
        lock (sync) if (File.Exists(Marker) && !File.Exists(Path.Combine(hostEnvironment.ContentRootPath, "app_offline.htm"))) File.Delete(Marker);
    }
    internal object? Release()
    {
        // Same file AutomaticUpdateHost.Installed reads; returns its raw JSON, or null when it is
        // absent.
        string file = Path.Combine(hostEnvironment.ContentRootPath, "App_Data", "Updates", "release.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(file)) : null;
    }
}
