/*
 * Gates every request to the designer application in the BeginRequest stage. A request passes only
 * when it comes from a loopback address and carries a gateway secret matching one resolved either
 * from environment variables or from a machine-protected file chosen by a host id header. It must
 * also name a session whose scope.json is unexpired and matches the company and user headers, and
 * it must target a page allowed for that session's kind. Passing requests get a principal with the
 * ScopedReportDesigner role and per-request Items that DirectoryForCurrentRequest,
 * MachineProtectionForCurrentRequest and RecordError read later; failures end in a 403
 * HttpException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
namespace Quantum.ReportDesigner
{
    public sealed class GatewayModule : System.Web.IHttpModule
    {
        public void Dispose() { }
        public void Init(HttpApplication app) {
            app.BeginRequest += delegate(object s, EventArgs e) { Authorize(((HttpApplication)s).Context); };
            // After the authentication stage the principal is rebuilt from the user id that
            // Authorize stored, so the scoped role is on the request whatever that stage assigned.
            app.PostAuthenticateRequest += delegate(object s, EventArgs e) { var context = ((HttpApplication)s).Context; if (context.Items["QuantumDesignerUser"] != null) context.User = new GenericPrincipal(new GenericIdentity((string)context.Items["QuantumDesignerUser"], "Web App"), new[] { "ScopedReportDesigner" }); };
        }
        /// <summary>
        /// Walks all characters of a without returning early; the XOR of the lengths makes
        /// differing lengths fail, and positions missing from b count as 0. For "abc" and "abd",
        /// diff becomes 'c' ^ 'd' = 7, so the result is false.
        /// </summary>
        static bool Equal(string a, string b)
        {
            if (a == null || b == null) return false;
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }
        /// <summary>
        /// Always throws, so the return statements after Deny calls are never reached.
        /// </summary>
        static void Deny(HttpContext c) { throw new HttpException(403, "Report scope required."); }

        static bool IsLoopbackPeer(HttpContext c)
        {
            IPAddress address;
            // An address that does not parse as an IP is treated as not loopback.
            return IPAddress.TryParse(c.Request.UserHostAddress, out address) && IPAddress.IsLoopback(address);
        }
        /// <summary>
        /// Equals on the boxed value is true only when Authorize stored the bool true, which
        /// happens when the runtime was resolved through a host id header.
        /// </summary>
        public static bool MachineProtectionForCurrentRequest { get { return HttpContext.Current != null && Equals(HttpContext.Current.Items["QuantumDesignerNativeIis"], true); } }
        static readonly object ErrorGate = new object();
        /// <summary>
        /// Without the host header, secret and session root come from environment variables and
        /// nativeIis stays false; with it, the header must be a 32-digit GUID in N format and the
        /// secret is decrypted from that host's gateway.bin.
        /// </summary>
        static bool ResolveRuntime(HttpContext c, out string secret, out string root, out bool nativeIis)
        {
            secret = null; root = null; nativeIis = false;
            string hostHeader = c.Request.Headers["X-Quantum-Designer-Host"];
            if (string.IsNullOrEmpty(hostHeader))
            {
                secret = Environment.GetEnvironmentVariable("QUANTUM_DESIGNER_GATEWAY_SECRET");
                root = Environment.GetEnvironmentVariable("QUANTUM_DESIGNER_SESSION_ROOT");
                return !string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(root);
            }
            Guid hostId;
            if (!Guid.TryParseExact(hostHeader, "N", out hostId)) return false;
            // Only the three exception types caught below map to false; any other propagates out
            // of Authorize.
            try
            {
                // The host folder lies two levels above the application's physical path, under
                // App_Data/ReportDesigner, named by the normalized GUID.
                string configuredRoot = Path.GetFullPath(Path.Combine(c.Request.PhysicalApplicationPath, "..", "..", "App_Data", "ReportDesigner"));
                string hostDirectory = Path.Combine(configuredRoot, hostId.ToString("N"));
                string protectedFile = Path.Combine(hostDirectory, "gateway.bin");
                // Files larger than 4096 bytes are refused before decryption.
                if (!File.Exists(protectedFile) || new FileInfo(protectedFile).Length > 4096) return false;
                // Machine-scope decryption uses entropy bound to the host id, so a gateway.bin
                // placed under another host folder fails with CryptographicException and yields
                // false.
                byte[] secretBytes = ProtectedData.Unprotect(File.ReadAllBytes(protectedFile), Encoding.UTF8.GetBytes("Quantum.WebApp.ReportDesigner.v1|" + hostId.ToString("N")), DataProtectionScope.LocalMachine);
                // The decrypted bytes are zeroed once the string has been built.
                try { secret = Encoding.UTF8.GetString(secretBytes); } finally { Array.Clear(secretBytes, 0, secretBytes.Length); }
                root = Path.Combine(hostDirectory, "sessions");
                nativeIis = true;
                return true;
            }
            catch (CryptographicException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        static void Authorize(HttpContext c)
        {
            if (!IsLoopbackPeer(c)) { Deny(c); return; }
            // A probe without a session header gets a bare 403 carrying X-Quantum-Designer-Ready:
            // 1, letting a caller detect that the module is running without passing any other
            // check.
            if (c.Request.Headers["X-Quantum-Designer-Probe"] == "1" && string.IsNullOrEmpty(c.Request.Headers["X-Quantum-Designer-Session"]))
            {
                c.Response.StatusCode = 403; c.Response.TrySkipIisCustomErrors = true;
                c.Response.Headers["X-Quantum-Designer-Ready"] = "1"; c.Response.SuppressContent = true; c.ApplicationInstance.CompleteRequest(); return;
            }
            string configured, configuredRoot;
            bool nativeIis;
            if (!ResolveRuntime(c, out configured, out configuredRoot, out nativeIis)) { Deny(c); return; }
            Guid session;
            // Secrets shorter than 64 characters are rejected even when they match the header.
            if (string.IsNullOrEmpty(configured) || configured.Length < 64 || string.IsNullOrEmpty(configuredRoot) || !Equal(configured, c.Request.Headers["X-Quantum-Designer-Gateway"]) || !Guid.TryParse(c.Request.Headers["X-Quantum-Designer-Session"], out session)) { Deny(c); return; }
            // The prefix check, with a trailing separator appended to the root, requires the
            // session directory to lie strictly inside the root.
            string directory = Path.GetFullPath(Path.Combine(configuredRoot, session.ToString("N"))); if (!directory.StartsWith(Path.GetFullPath(configuredRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { Deny(c); return; }
            string scopeFile = Path.Combine(directory, "scope.json"); if (!File.Exists(scopeFile)) { Deny(c); return; }
            // Deny throws inside this block, so its HttpException is caught by the catch-all
            // below, which calls Deny again; a missing key or unparsable value in scope.json ends
            // the same way.
            try
            {
                var scope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(scopeFile));
                string company = Convert.ToString(scope["company"]); int user = Convert.ToInt32(scope["userId"]);
                DateTime expires = DateTime.Parse(Convert.ToString(scope["expiresAt"]), null, DateTimeStyles.RoundtripKind).ToUniversalTime();
                // Expiry must fall in (now, now + 3 h]: at 10:00 UTC an expiresAt of 12:30 passes,
                // while 10:00 or 13:30 is denied. User id and company must equal the request
                // headers exactly.
                if (user <= 0 || string.IsNullOrWhiteSpace(company) || expires <= DateTime.UtcNow || expires > DateTime.UtcNow.AddHours(3) || company != c.Request.Headers["X-Quantum-Designer-Company"] || user.ToString() != c.Request.Headers["X-Quantum-Designer-User"]) { Deny(c); return; }
                bool dashboardSession = scope.ContainsKey("kind") && Convert.ToString(scope["kind"]).StartsWith("dashboard-", StringComparison.Ordinal);
                string path = c.Request.AppRelativeCurrentExecutionFilePath;
                // Dashboard sessions get a 620-second script timeout.
                if (dashboardSession) c.Server.ScriptTimeout = 620;
                bool excelEngine = scope.ContainsKey("kind") && Convert.ToString(scope["kind"]) == "excel-engine";
                // An excel-engine session may request no .aspx page other than ExcelEngine.aspx,
                // and that page is closed to every other kind; non-.aspx paths are not limited by
                // this check.
                if ((excelEngine && path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && !string.Equals(path, "~/ExcelEngine.aspx", StringComparison.OrdinalIgnoreCase)) || (!excelEngine && string.Equals(path, "~/ExcelEngine.aspx", StringComparison.OrdinalIgnoreCase))) { Deny(c); return; }
                bool accountingEngine = scope.ContainsKey("kind") && Convert.ToString(scope["kind"]).StartsWith("accounting-", StringComparison.Ordinal);
                // The same pairing applies to kinds starting with accounting- and Accounting.aspx.
                if ((accountingEngine && path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) && !string.Equals(path, "~/Accounting.aspx", StringComparison.OrdinalIgnoreCase)) || (!accountingEngine && string.Equals(path, "~/Accounting.aspx", StringComparison.OrdinalIgnoreCase))) { Deny(c); return; }
                // Dashboard sessions are kept off Default.aspx and the DXXRD, DXXRDV and DXQB
                // handlers, and Dashboard.aspx is closed to all other sessions.
                if ((dashboardSession && (string.Equals(path, "~/Default.aspx", StringComparison.OrdinalIgnoreCase) || string.Equals(path, "~/DXXRD.axd", StringComparison.OrdinalIgnoreCase) || string.Equals(path, "~/DXXRDV.axd", StringComparison.OrdinalIgnoreCase) || string.Equals(path, "~/DXQB.axd", StringComparison.OrdinalIgnoreCase))) || (!dashboardSession && string.Equals(path, "~/Dashboard.aspx", StringComparison.OrdinalIgnoreCase))) { Deny(c); return; }
                // Accounting sessions run with tr-TR culture and UI culture on this thread.
                if (accountingEngine) { Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR"); Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("tr-TR"); }
                c.Items["QuantumDesignerNativeIis"] = nativeIis;
                // These Items are read later by the PostAuthenticateRequest handler,
                // DirectoryForCurrentRequest and RecordError.
                c.Items["QuantumDesignerSession"] = session.ToString("N"); c.Items["QuantumDesignerDirectory"] = directory; c.Items["QuantumDesignerCompany"] = company; c.Items["QuantumDesignerUser"] = user.ToString();
                c.User = new GenericPrincipal(new GenericIdentity(user.ToString(), "Web App"), new[] { "ScopedReportDesigner" });
                // Authorized responses are marked no-cache and nosniff.
                c.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache); c.Response.Headers["X-Content-Type-Options"] = "nosniff";
            }
            catch { Deny(c); }
        }
        /// <summary>
        /// Throws 403 unless Authorize completed for this request and the current principal holds
        /// the scoped role.
        /// </summary>
        public static string DirectoryForCurrentRequest() { var c = HttpContext.Current; if (c == null || c.User == null || !c.User.IsInRole("ScopedReportDesigner") || c.Items["QuantumDesignerDirectory"] == null) throw new HttpException(403, "Report scope required."); return (string)c.Items["QuantumDesignerDirectory"]; }

        public static void RecordError(Exception error)
        {
            HttpContext c = HttpContext.Current;
            // Errors raised outside an authorized request are dropped without writing anything.
            if (c == null || c.Items["QuantumDesignerDirectory"] == null || error == null) return;
            string diagnosticFile = Path.Combine((string)c.Items["QuantumDesignerDirectory"], "error-diagnostic.txt");
            string text = "Web App · User=" + c.Items["QuantumDesignerUser"] + " · Company=" + c.Items["QuantumDesignerCompany"] + Environment.NewLine;
            // Only exception type names and stack traces along the InnerException chain are
            // recorded, not messages.
            for (Exception current = error; current != null; current = current.InnerException) text += current.GetType().Name + Environment.NewLine + current.StackTrace + Environment.NewLine;
            // The static lock serializes writers within this process; once the file exceeds
            // 1,000,000 bytes it is emptied before appending.
            lock (ErrorGate) { if (File.Exists(diagnosticFile) && new FileInfo(diagnosticFile).Length > 1000000) File.WriteAllText(diagnosticFile, ""); File.AppendAllText(diagnosticFile, text); }
        }
    }
}
