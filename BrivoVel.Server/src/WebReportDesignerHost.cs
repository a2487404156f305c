/*
 * Hosts a separate local web application for the report, dashboard, accounting, Excel and
 * free-report designers, and relays browser requests to it for each design session. Start either
 * attaches to an installed IIS site described by the hosting settings or launches a private IIS
 * Express process on a free loopback port, then probes it until it answers. Create writes each
 * session's working files under a per-instance runtime folder and records the session in an
 * in-memory table. Proxy checks the requested resource against the session's kind, forwards the
 * request with headers carrying the random secret, and rewrites handler URLs and cookie paths in
 * the reply. Close, a ten-minute timer and Dispose remove expired sessions and delete their
 * folders.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WebReportDesignerHost : IDisposable {
    private readonly IWebHostEnvironment environment;
    private readonly IConfiguration configuration;
    /// <summary>
    /// Serializes Start so that only one caller at a time launches or attaches to the designer
    /// host.
    /// </summary>
    private readonly SemaphoreSlim startLock = new(1);
    /// <summary>
    /// Session records are immutable and are replaced with TryUpdate against the record just read,
    /// so a concurrent change makes the later update fail instead of overwriting it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebReportDesignSession> sessions = new();
    /// <summary>
    /// One gate per session, created on the first save and dropped in Close; saves on different
    /// sessions are not serialized against each other.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> layoutSaveLocks = new();
    /// <summary>
    /// Acts as a set (the byte value is unused) of DXCache tokens found in this session's
    /// accounting HTML; Proxy lets a DXB.axd request through only when its DXCache query value is
    /// in the set.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, byte>> accountingChartResources = new();
    /// <summary>
    /// Set of worksheet GUIDs found in this session's Excel or free-report pages; Proxy checks the
    /// dxwsid query of every DXS.ashx request against it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, byte>> excelWorkSessions = new();
    /// <summary>
    /// 48 random bytes as 96 hex characters, fixed for this host instance; it is sent on every
    /// forwarded request and handed to the designer either through the gateway file or through an
    /// environment variable.
    /// </summary>
    private readonly string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(48));
    /// <summary>
    /// Set in the constructor to App_Data/ReportDesigner/&lt;new GUID&gt;, so each host instance
    /// gets its own folder; Dispose deletes it only while it lies under that owner folder.
    /// </summary>
    private readonly string runtime;
    private readonly HttpClient client;
    private readonly HttpClient dashboardClient;
    /// <summary>
    /// In native IIS mode process stays null and port comes from the IIS settings; disposed goes
    /// from 0 to 1 exactly once through Interlocked.Exchange.
    /// </summary>
    private Process? process; private int port; private Timer? cleanup; private int disposed;
    /// <summary>
    /// Set by Start when IIS settings are found; it selects the DPAPI scope, adds the host header
    /// in Proxy and skips the process liveness check there.
    /// </summary>
    private bool nativeIis;
    /// <summary>
    /// Both clients disable redirects, cookies and proxies, so redirects and Set-Cookie reach the
    /// browser unchanged and the Cookie header built in Proxy is sent exactly as written; the
    /// dashboard client allows 620 seconds against 120 for the other one.
    /// </summary>
    public WebReportDesignerHost(IWebHostEnvironment environment, IConfiguration configuration) { this.environment = environment; this.configuration = configuration; runtime = Path.Combine(environment.ContentRootPath, "App_Data", "ReportDesigner", Guid.NewGuid().ToString("N")); client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(120) }; dashboardClient = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(620) }; }
    /// <summary>
    /// An entry past its expiry is refused with 409 even while it is still in the table; the
    /// comparison is &lt;=, so an expiry equal to now already counts as expired.
    /// </summary>
    internal WebReportDesignSession Session(Guid id) { if (!sessions.TryGetValue(id, out var s) || s.ExpiresAt <= DateTime.UtcNow) throw new CardRuleException("Tasarım oturumu sona erdi. Tasarımcıyı yeniden açın.", 409); return s; }
    /// <summary>
    /// If another thread replaced the record since it was read, TryUpdate fails and the version
    /// change is silently dropped.
    /// </summary>
    internal void UpdateVersion(Guid id, string version) { var old = Session(id); sessions.TryUpdate(id, old with { Version = version }, old); }
    /// <summary>
    /// After a pending layout has been saved, this binds the session to the stored layout: it
    /// clears PendingLayout and the ERP flag and copies the id and version into the print filter
    /// when one exists. Losing a concurrent update raises 409 rather than silently dropping the
    /// change.
    /// </summary>
    internal void BindSavedLayout(Guid id, int layoutId, string version) { var old = Session(id); var next = old with { LayoutId = layoutId, Version = version, PendingLayout = null, ErpLayout = false, ReportFilter = old.ReportFilter is null ? null : old.ReportFilter with { LayoutId = layoutId, Erp = false, Version = version } }; if (!sessions.TryUpdate(id, next, old)) throw new CardRuleException("Tasarım oturumu sona erdi. Listeyi yenileyin.", 409); }
    /// <summary>
    /// The session is checked once before waiting and once after acquiring the gate, because it can
    /// expire or be closed while the caller waits. The same gate object is released in finally even
    /// if Close has already removed it from the dictionary.
    /// </summary>
    internal async Task<T> WithLayoutSaveLock<T>(Guid id, Func<Task<T>> save, CancellationToken ct) { Session(id); var gate = layoutSaveLocks.GetOrAdd(id, _ => new SemaphoreSlim(1)); await gate.WaitAsync(ct); try { Session(id); return await save(); } finally { gate.Release(); } }
    /// <summary>
    /// Same compare-and-swap as UpdateVersion, also setting the layout id; a lost race is ignored.
    /// </summary>
    internal void UpdateDashboard(Guid id, int layoutId, string version) { var old = Session(id); sessions.TryUpdate(id, old with { LayoutId = layoutId, Version = version }, old); }
    /// <summary>
    /// Calling Close again for the same id returns at TryRemove. The folder is deleted only when
    /// its full path lies strictly below the runtime root; appending the separator keeps a sibling
    /// such as "&lt;root&gt;x" from matching, and the comparison ignores case.
    /// </summary>
    internal void Close(Guid id) { if (!sessions.TryRemove(id, out var removed)) return; layoutSaveLocks.TryRemove(id, out _); accountingChartResources.TryRemove(id, out _); excelWorkSessions.TryRemove(id, out _); var directory = Path.GetFullPath(removed.Directory); var root = Path.GetFullPath(runtime); if (directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
    /// <summary>
    /// Starts the host, sweeps expired sessions, then caps open sessions at 200 in total and 20 per
    /// user and company; counting happens before the add, so the 20th is allowed and the 21st
    /// refused. It writes layout.repx, scope.json and the optional snapshot.json and
    /// report-data.json into sessions/&lt;id&gt;, and each session lives two hours.
    /// FileNotFoundException must be caught before IOException, from which it derives, and every
    /// failure listed is mapped to a 503 message.
    /// </summary>
    internal async Task<WebReportDesignSession> Create(int user, int companyId, string company, string kind, string version, byte[] layout, IReadOnlyDictionary<string, object?>? snapshot, CancellationToken ct, int layoutId = 0, ReportDataSnapshot? reportData = null, ReportPrintFilter? reportFilter = null, string? reportScope = null, ReportLayoutCreate? pendingLayout = null, bool erpLayout = false) { try { await Start(ct); foreach (var expired in sessions.Values.Where(s => s.ExpiresAt <= DateTime.UtcNow)) Close(expired.Id); if (sessions.Count >= 200 || sessions.Values.Count(s => s.UserId == user && s.CompanyId == companyId) >= 20) throw new CardRuleException("Çok fazla açık tasarım oturumu var. Kullanmadığınız tasarımcıları Kapat düğmesiyle kapatın.", 409); var id = Guid.NewGuid(); var directory = Path.Combine(runtime, "sessions", id.ToString("N")); Directory.CreateDirectory(directory); var expires = DateTime.UtcNow.AddHours(2); await File.WriteAllBytesAsync(Path.Combine(directory, "layout.repx"), layout, ct); if (snapshot is not null) await File.WriteAllBytesAsync(Path.Combine(directory, "snapshot.json"), JsonSerializer.SerializeToUtf8Bytes(snapshot), ct); await File.WriteAllBytesAsync(Path.Combine(directory, "scope.json"), JsonSerializer.SerializeToUtf8Bytes(new { company, userId = user, expiresAt = expires, kind }), ct); if (reportData is not null) await File.WriteAllBytesAsync(Path.Combine(directory, "report-data.json"), JsonSerializer.SerializeToUtf8Bytes(reportData, ErpDecimalJson.Report), ct); var created = new WebReportDesignSession(id, user, companyId, company, kind, version, expires, directory, layoutId, reportFilter, reportScope, pendingLayout, erpLayout); sessions[id] = created; return created; } catch (UnauthorizedAccessException) { throw new CardRuleException("Tasarımcı çalışma dosyalarına erişilemiyor. IIS uygulama havuzu kimliğinin App_Data klasöründeki yazma iznini kontrol edin.", 503); } catch (System.Net.Sockets.SocketException ex) { throw new CardRuleException($"Tasarımcının yerel bağlantısı açılamadı (Windows {ex.NativeErrorCode}). Sunucudaki loopback bağlantısını kontrol edin.", 503); } catch (Win32Exception ex) { throw new CardRuleException($"IIS Express tasarımcı süreci başlatılamadı (Windows {ex.NativeErrorCode}). Sunucudaki IIS Express kurulumunu ve uygulama havuzu kimliğinin çalıştırma iznini kontrol edin.", 503); } catch (FileNotFoundException) { throw new CardRuleException("IIS Express tasarımcı başlatma yapılandırması bulunamadı. Sunucudaki IIS Express kurulumunu kontrol edin.", 503); } catch (IOException) { throw new CardRuleException("Tasarımcı çalışma dosyaları hazırlanamadı. App_Data klasörünü, disk alanını ve dosya erişimini kontrol edin.", 503); } }
    /// <summary>
    /// Stores the connection string in the session folder encrypted with Windows DPAPI, using the
    /// session id as additional entropy. Under native IIS the LocalMachine scope lets a designer
    /// running under another account on the same machine decrypt it; otherwise the scope is the
    /// current user.
    /// </summary>
    internal async Task SetDashboardConnection(WebReportDesignSession session, string connectionString, CancellationToken ct) {
        if (!OperatingSystem.IsWindows()) throw new CardRuleException("DevExpress dashboard çalışma zamanı Windows ve .NET Framework 4.8 gerektirir.", 503);
        // Parsed with SqlClient's builder so that Encrypt and TrustServerCertificate are read as
        // SqlClient resolves them, including defaults the input leaves implicit.
        var b = new SqlConnectionStringBuilder(connectionString);
        if (b.Encrypt == SqlConnectionEncryptOption.Strict) throw new CardRuleException("DevExpress 24.1 dashboard çalışma zamanı Strict SQL şifreleme modunu desteklemiyor.", 409);
        // The generic builder keeps every other key as given and only overwrites the two settings,
        // so the stored string states their resolved values explicitly.
        var normalized = new DbConnectionStringBuilder { ConnectionString = connectionString };
        normalized["Encrypt"] = b.Encrypt.ToString();
        normalized["TrustServerCertificate"] = b.TrustServerCertificate;
        var secret = Encoding.UTF8.GetBytes(normalized.ConnectionString);
        // ZeroMemory in finally wipes the plaintext bytes even when the write fails or is
        // cancelled.
        try { await File.WriteAllBytesAsync(Path.Combine(session.Directory, "dashboard-connection.bin"), ProtectedData.Protect(secret, Encoding.UTF8.GetBytes(session.Id.ToString("N")), nativeIis ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser), ct); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
    /// <summary>
    /// Native IIS path: writes the gateway file, sets Host to localhost:port, and probes up to 20
    /// times, 250 ms apart, within a 20-second deadline; only a 403 with the ready header counts.
    /// Since process stays null there, every call probes again. Otherwise it finds the designer
    /// folder and a free port from a port-0 listener, rewrites the IIS Express template into a
    /// single-site config, and launches with the secret and sessions root in the environment. It
    /// keeps up to eight hex codes from the output for the exit error and polls 60 times (about 15
    /// seconds) until a 403 arrives.
    /// </summary>
    private async Task Start(CancellationToken ct) { await startLock.WaitAsync(ct); try { if (process is { HasExited: false }) return; if (WebReportDesignerIisHosting.Read(environment.ContentRootPath) is { } nativeIis) { this.nativeIis = true; port = nativeIis.Port; WebReportDesignerIisHosting.WriteGateway(runtime, secret); client.DefaultRequestHeaders.Host = "localhost:" + port; dashboardClient.DefaultRequestHeaders.Host = "localhost:" + port; cleanup ??= new Timer(_ => { foreach (var session in sessions.Values.Where(s => s.ExpiresAt <= DateTime.UtcNow)) try { Close(session.Id); } catch (IOException) { } }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10)); using var readiness = CancellationTokenSource.CreateLinkedTokenSource(ct); readiness.CancelAfter(TimeSpan.FromSeconds(20)); for (var attempt = 0; attempt < 20; attempt++) { try { using var probe = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/Default.aspx"); probe.Headers.Add("X-Quantum-Designer-Probe", "1"); using var response = await client.SendAsync(probe, readiness.Token); if (response.StatusCode == HttpStatusCode.Forbidden && response.Headers.TryGetValues("X-Quantum-Designer-Ready", out var values) && values.Contains("1")) return; } catch (HttpRequestException) { } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; } await Task.Delay(250, ct); } throw new CardRuleException("Normal IIS tasarımcı uygulamasına erişilemiyor. Ayrı tasarımcı sitesi/havuzunu ve Install-ReportDesignerIis.ps1 kurulumunu kontrol edin.", 503); } if (WebReportDesignerIisHosting.IsIisWorker()) throw new CardRuleException("Normal IIS tasarımcı kurulumu gerekli. Yayın paketindeki Install-ReportDesignerIis.ps1 betiğini uygulama kökü için çalıştırın.", 503); var builtDesigner = Path.Combine(AppContext.BaseDirectory, "Configuration", "ReportDesigner"); var designer = Path.GetFullPath(configuration["Erp:WebReportDesignerRoot"] ?? (File.Exists(Path.Combine(builtDesigner, "Default.aspx")) ? builtDesigner : Path.Combine(environment.ContentRootPath, "..", "LegacyReportDesigner"))); var iisExpress = configuration["Erp:IisExpressPath"] ?? "C:\\Program Files\\IIS Express\\iisexpress.exe"; if (!File.Exists(iisExpress) || !File.Exists(Path.Combine(designer, "bin", "AllevikReportDesigner.dll"))) throw new CardRuleException("Web rapor tasarım bileşeni kurulmamış. Build-WebReportDesigner.ps1 çalıştırılmalıdır.", 503); using (var listener = new TcpListener(IPAddress.Loopback, 0)) { listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; } var machineConfig = Path.Combine(Path.GetDirectoryName(iisExpress)!, "config", "templates", "PersonalWebServer"); var userRoot = Path.Combine(runtime, "iis-user-home"); var userConfig = Path.Combine(userRoot, "config"); Directory.CreateDirectory(Path.Combine(runtime, "sessions")); Directory.CreateDirectory(userConfig); foreach (var file in new[] { "aspnet.config", "redirection.config" }) File.Copy(Path.Combine(machineConfig, file), Path.Combine(userConfig, file), overwrite: true); var configXml=System.Xml.Linq.XDocument.Load(Path.Combine(machineConfig,"applicationhost.config"));var ns=configXml.Root!.Element("system.applicationHost")!;ns.Element("applicationPools")!.Elements("add").Attributes("CLRConfigFile").ToList().ForEach(x=>x.Value=Path.Combine(userConfig,"aspnet.config"));var sitesConfig=ns.Element("sites")!;sitesConfig.RemoveNodes();sitesConfig.Add(new System.Xml.Linq.XElement("site",new System.Xml.Linq.XAttribute("name","AllevikWebReportDesigner"),new System.Xml.Linq.XAttribute("id","1"),new System.Xml.Linq.XElement("application",new System.Xml.Linq.XAttribute("path","/"),new System.Xml.Linq.XAttribute("applicationPool","Clr4IntegratedAppPool"),new System.Xml.Linq.XElement("virtualDirectory",new System.Xml.Linq.XAttribute("path","/"),new System.Xml.Linq.XAttribute("physicalPath",designer))),new System.Xml.Linq.XElement("bindings",new System.Xml.Linq.XElement("binding",new System.Xml.Linq.XAttribute("protocol","http"),new System.Xml.Linq.XAttribute("bindingInformation",$":{port}:localhost"))),new System.Xml.Linq.XElement("logFile",new System.Xml.Linq.XAttribute("enabled","false"))));client.DefaultRequestHeaders.Host="localhost:"+port;dashboardClient.DefaultRequestHeaders.Host="localhost:"+port;var config=Path.Combine(userConfig,"applicationhost.config");configXml.Save(config);var processStart=new ProcessStartInfo(iisExpress){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(iisExpress)!};processStart.ArgumentList.Add("/config:"+config);processStart.ArgumentList.Add("/userhome:"+userRoot);processStart.ArgumentList.Add("/site:AllevikWebReportDesigner");processStart.ArgumentList.Add("/systray:false");processStart.Environment["IIS_USER_HOME"]=userRoot;processStart.Environment["QUANTUM_DESIGNER_GATEWAY_SECRET"]=secret;processStart.Environment["QUANTUM_DESIGNER_SESSION_ROOT"]=Path.Combine(runtime,"sessions");var codes=new ConcurrentQueue<string>();process?.Dispose();process=new Process{StartInfo=processStart};process.OutputDataReceived+=(_,e)=>{if(e.Data is null)return;foreach(Match match in Regex.Matches(e.Data,@"\b0x[0-9a-fA-F]{8}\b"))if(codes.Count<8)codes.Enqueue(match.Value);};process.ErrorDataReceived+=(_,e)=>{if(e.Data is null)return;foreach(Match match in Regex.Matches(e.Data,@"\b0x[0-9a-fA-F]{8}\b"))if(codes.Count<8)codes.Enqueue(match.Value);};try{if(!process.Start())throw new CardRuleException("Web tasarımcı başlatılamadı.",503);}catch{process.Dispose();process=null;throw;}process.BeginOutputReadLine();process.BeginErrorReadLine();cleanup ??= new Timer(_ => { foreach (var session in sessions.Values.Where(s => s.ExpiresAt <= DateTime.UtcNow)) try { Close(session.Id); } catch (IOException) { } }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10)); for (var attempt = 0; attempt < 60; attempt++) { if (process.HasExited) { await process.WaitForExitAsync(ct); throw new CardRuleException($"IIS Express tasarımcı süreci kapandı (çıkış 0x{(uint)process.ExitCode:X8}{(codes.IsEmpty ? "" : "; hata " + string.Join(", ", codes.Distinct()))}). Sunucudaki IIS Express kurulumunu ve App_Data erişimini kontrol edin.", 503); } try { using var response = await client.GetAsync($"http://127.0.0.1:{port}/Default.aspx", ct); if (response.StatusCode == HttpStatusCode.Forbidden) return; } catch (HttpRequestException) { } await Task.Delay(250, ct); } throw new CardRuleException("Web tasarımcı başlatma süresi doldu.", 503); } finally { startLock.Release(); } }
    /// <summary>
    /// Passes one browser request for a session through to the designer and copies the reply back,
    /// after enforcing which resources that session kind may reach.
    /// </summary>
    internal async Task Proxy(WebReportDesignSession session, string resource, HttpContext context, CancellationToken ct, string? routePrefix = null, string? excelBridge = null) {
        var dashboard = session.Kind.StartsWith("dashboard-", StringComparison.Ordinal);
        var accounting = session.Kind.StartsWith("accounting-", StringComparison.Ordinal);
        var excel = session.Kind == "excel-engine";
        var free = session.Kind == "free-workspace";
        // The Excel worksheet bridge applies to excel-engine sessions and to free-workspace
        // sessions whose scope is exactly "free-report:4".
        var excelBridgeForSession = excel || (free && session.ReportScope == "free-report:4");
        // A free workspace defaults to FreeReport.aspx and may open no other page, though it may
        // still reach the shared handlers.
        if (free) { resource = string.IsNullOrEmpty(resource) ? "FreeReport.aspx" : resource; if (resource.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && resource != "FreeReport.aspx") throw new ErpAccessDeniedException(); }
        // The default page depends on the kind, tested in this order; for example
        // "accounting-ledger" gives Accounting.aspx and an unknown kind gives Default.aspx.
        resource = string.IsNullOrEmpty(resource) ? (excel ? "ExcelEngine.aspx" : accounting ? "Accounting.aspx" : dashboard ? "Dashboard.aspx" : "Default.aspx") : resource;
        // Raporlama arayüzü çalışma zamanı kaynaklarını artık bu sınırlı geçit üzerinden sunmaz.
        if (!accounting && !excel && !free && resource is "DXS.ashx" or "DXB.axd") throw new ErpAccessDeniedException();
        // Each kind-specific page is tied to its kind in both directions: an excel session can
        // open no other .aspx page, and no other kind can open ExcelEngine.aspx.
        if ((excel && resource.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && resource != "ExcelEngine.aspx") || (!excel && resource == "ExcelEngine.aspx")) throw new ErpAccessDeniedException();
        if ((accounting && resource.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && resource != "Accounting.aspx") || (!accounting && resource == "Accounting.aspx")) throw new ErpAccessDeniedException();
        // && binds tighter than ||, so dashboard sessions lose Default.aspx and the report
        // designer handlers, while every other kind loses Dashboard.aspx.
        if (dashboard && (resource == "Default.aspx" || resource is "DXXRD.axd" or "DXXRDV.axd" or "DXQB.axd") || !dashboard && resource == "Dashboard.aspx") throw new ErpAccessDeniedException();
        if (resource == "FreeReport.aspx" && !free) throw new ErpAccessDeniedException();
        // Final exact allow-list, compared case-sensitively (so "default.aspx" is refused); only
        // GET and POST are forwarded.
        if (resource is not ("Default.aspx" or "FreeReport.aspx" or "Accounting.aspx" or "Dashboard.aspx" or "ExcelEngine.aspx" or "ScriptResource.axd" or "WebResource.axd" or "DX.ashx" or "DXR.axd" or "DXS.ashx" or "DXB.axd" or "DXXRD.axd" or "DXXRDV.axd" or "DXQB.axd" or "icons/dxicons.woff2" or "icons/dxicons.woff" or "icons/dxicons.ttf") || context.Request.Method is not ("GET" or "POST")) throw new ErpAccessDeniedException();
        // A missing DXCache query reads as an empty string, which is never recorded, so it is
        // refused.
        if (accounting && resource == "DXB.axd" && (!accountingChartResources.TryGetValue(session.Id, out var chartResources) || !chartResources.ContainsKey(context.Request.Query["DXCache"].ToString()))) throw new ErpAccessDeniedException();
        // In a free workspace, DXS.ashx is reachable only when the Excel bridge applies.
        if (free && resource == "DXS.ashx" && !excelBridgeForSession) throw new ErpAccessDeniedException();
        // A missing or unparsable dxwsid, or a worksheet never seen in this session's pages, is
        // refused.
        if (excelBridgeForSession && resource == "DXS.ashx") {
            // ViewState içinde sunucuya gönderilen çalışma sayfası kimlikleri gerçek üyelik kanıtı değildir.
            if (!Guid.TryParse(context.Request.Query["dxwsid"], out var worksheetId) ||
                !excelWorkSessions.TryGetValue(session.Id, out var worksheets) ||
                !worksheets.ContainsKey(worksheetId)) throw new ErpAccessDeniedException();
        }
        // Only the IIS Express mode has a process to check; native IIS relies on the readiness
        // probe made in Start.
        if (!nativeIis && (process is null || process.HasExited)) throw new CardRuleException("Tasarımcı durdu. Ekranı yeniden açın.", 503);
        // The raw query string is appended unchanged, and the Host header set in Start makes the
        // designer see localhost:port.
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), $"http://127.0.0.1:{port}/{resource}{context.Request.QueryString.Value}");
        // Every forwarded request carries the instance secret together with the session id,
        // company and user taken from the server-side session record, not from the browser.
        request.Headers.Add("X-Quantum-Designer-Gateway", secret); request.Headers.Add("X-Quantum-Designer-Session", session.Id.ToString("N")); request.Headers.Add("X-Quantum-Designer-Company", session.Company); request.Headers.Add("X-Quantum-Designer-User", session.UserId.ToString());
        if (excelBridge is not null) request.Headers.Add("X-Quantum-Excel-Bridge", excelBridge);
        // Under native IIS the runtime folder name, this instance's GUID, is also sent.
        if (nativeIis) request.Headers.Add("X-Quantum-Designer-Host", Path.GetFileName(runtime));
        // Only these four browser headers are copied, so headers such as Authorization never reach
        // the designer.
        foreach (var name in new[] { "Accept", "Accept-Language", "User-Agent", "X-Requested-With" }) if (context.Request.Headers.TryGetValue(name, out var values)) request.Headers.TryAddWithoutValidation(name, values.ToArray());
        // Referer is always rewritten to the designer's own address, and Origin only when the
        // browser sent one, so both match the designer's host rather than the public one.
        request.Headers.Referrer = new Uri($"http://localhost:{port}/Default.aspx");
        if (context.Request.Headers.ContainsKey("Origin")) request.Headers.TryAddWithoutValidation("Origin", $"http://localhost:{port}");
        // Only the ASP.NET session cookie and cookies starting with "DX" are passed on; the
        // application's own cookies stay out.
        var cookies = context.Request.Cookies.Where(p => p.Key == "ASP.NET_SessionId" || p.Key.StartsWith("DX", StringComparison.Ordinal)).Select(p => $"{p.Key}={p.Value}");
        if (cookies.Any()) request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies));
        if (context.Request.Method == "POST")
        {
            // The body is buffered in 8 KB chunks instead of streamed, so the dashboard policy can
            // inspect the whole payload.
            using var body = new MemoryStream();
            var chunk = new byte[8 * 1024];
            int count;
            while ((count = await context.Request.Body.ReadAsync(chunk, ct)) > 0)
            {
                // The check runs before writing, so a request over 25,000,000 bytes fails as soon
                // as it crosses the limit; with 24,995,000 bytes buffered and an 8,192-byte chunk,
                // 25,003,192 exceeds the cap and the request is refused.
                if (body.Length + count > 25_000_000L) throw new ArgumentException("Tasarım isteği boyut sınırını aşıyor.");
                await body.WriteAsync(chunk.AsMemory(0, count), ct);
            }
            var raw = body.ToArray();
            // Dashboard request bodies must pass DashboardRequestPolicy before they are forwarded.
            if (dashboard) DashboardRequestPolicy.Validate(raw);
            request.Content = new ByteArrayContent(raw);
            var contentType = context.Request.ContentType;
            if (contentType is not null) request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        // ResponseHeadersRead leaves the body unread, so it passes only through the capped loop
        // below.
        using var response = await (dashboard ? dashboardClient : client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // For Excel-bridge sessions any status of 400 or above becomes a 502 error instead of
        // being relayed.
        if (excelBridgeForSession && (int)response.StatusCode >= 400) throw new CardRuleException("Excel çalışma tablosu isteği tamamlanamadı. Çalışma tablosunu yeniden açın.", 502);
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var bytes = new byte[8 * 1024];
        int read;
        while ((read = await stream.ReadAsync(bytes, ct)) > 0) {
            // The response is limited to 60,000,000 bytes, checked before each write.
            if (buffer.Length + read > 60_000_000L) throw new CardRuleException("Tasarımcı yanıtı boyut sınırını aşıyor.", 502);
            buffer.Write(bytes, 0, read);
        }
        var output = buffer.ToArray();
        // With no content type the reply is labelled application/octet-stream and passes through
        // without any rewriting.
        var contentTypeValue = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        // Only HTML, JavaScript and CSS are decoded as UTF-8 and rewritten; every other body is
        // copied byte for byte.
        if (contentTypeValue.Contains("text/html", StringComparison.OrdinalIgnoreCase) || contentTypeValue.Contains("javascript", StringComparison.OrdinalIgnoreCase) || contentTypeValue.Contains("text/css", StringComparison.OrdinalIgnoreCase)) {
            var text = Encoding.UTF8.GetString(output);
            // Worksheet GUIDs are collected from Excel or free-report pages, which is how later
            // DXS.ashx requests for them pass the check above.
            if (excelBridgeForSession && resource is "ExcelEngine.aspx" or "FreeReport.aspx") { var worksheets = excelWorkSessions.GetOrAdd(session.Id, _ => new()); foreach (Match match in Regex.Matches(text, "'sessionGuid':'([0-9a-fA-F-]{36})'")) if (Guid.TryParse(match.Groups[1].Value, out var worksheetId)) worksheets.TryAdd(worksheetId, 0); }
            // DXCache tokens in DXB.axd links of accounting pages are recorded so that chart image
            // requests for them pass the check above.
            if (accounting) { var charts = accountingChartResources.GetOrAdd(session.Id, _ => new()); foreach (Match match in Regex.Matches(text, @"DXB\.axd\?[^""'<>\s]*?\bDXCache=([a-zA-Z0-9-]+)")) charts.TryAdd(match.Groups[1].Value, 0); }
            var prefix = routePrefix ?? $"/api/report-designer/{session.Id}/";
            // DEVEXPRESS 24.1 INDEXED WEB HANDLER SURFACE: These remain ASP.NET handlers, but this is an exact resource allow-list only; generic .NET pages and arbitrary .ashx/.axd files are not published.
            text = Regex.Replace(text, @"([""'(])/(DXB|DXS|DXR|DX|DXXRD|DXXRDV|DXQB|WebResource|ScriptResource)\.(axd|ashx)", m => m.Groups[1].Value + prefix + m.Groups[2].Value + "." + m.Groups[3].Value);
            output = Encoding.UTF8.GetBytes(text);
        }
        context.Response.StatusCode = (int)response.StatusCode;
        context.Response.ContentType = contentTypeValue;
        context.Response.Headers.CacheControl = "no-store";
        // A cookie path of exactly "/" is narrowed to the session route; for example "path=/;
        // HttpOnly" becomes "path=/api/report-designer/<id>/; HttpOnly", so the browser sends it
        // back only on this session's requests.
        if (response.Headers.TryGetValues("Set-Cookie", out var cookiesOut)) foreach (var cookie in cookiesOut) context.Response.Headers.Append("Set-Cookie", Regex.Replace(cookie, "(?i)path=/($|;)", "path=" + (routePrefix ?? $"/api/report-designer/{session.Id}/") + "$1"));
        var disposition = response.Content.Headers.ContentDisposition;
        // Content-Disposition is copied so designer downloads keep their file name.
        if (disposition is not null) context.Response.Headers.ContentDisposition = disposition.ToString();
        // The policy keeps scripts, styles, frames and connections to the same origin, while
        // allowing the inline and eval script the designer pages use and framing only by the
        // application itself.
        context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; frame-src 'self' blob:; connect-src 'self'; frame-ancestors 'self'";
        await context.Response.Body.WriteAsync(output, ct);
    }
    /// <summary>
    /// Runs once thanks to the Interlocked guard. A running IIS Express process tree is killed,
    /// with up to five seconds allowed to exit, and the runtime folder is deleted only when it lies
    /// under App_Data/ReportDesigner; IO errors during that delete are ignored.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) != 0) return; cleanup?.Dispose(); if (process is { HasExited: false }) { process.Kill(true); process.WaitForExit(5000); } process?.Dispose(); client.Dispose(); dashboardClient.Dispose(); startLock.Dispose(); var owner = Path.GetFullPath(Path.Combine(environment.ContentRootPath, "App_Data", "ReportDesigner")); var root = Path.GetFullPath(runtime); if (root.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.Exists(root)) { try { Directory.Delete(root, recursive: true); } catch (IOException) { } } }
}
