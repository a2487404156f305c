using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Quantum.ReportDesigner;
using Xunit;

public class GatewayModuleTests
{
    sealed class Request : SimpleWorkerRequest
    {
        readonly string[][] headers;
        /// <summary>
        /// pairs is read two at a time as header name, then value. An odd last entry is dropped,
        /// because only Length / 2 pairs are taken.
        /// </summary>
        public Request(string page, params string[] pairs) : base("/", Path.GetTempPath(), page, "", TextWriter.Null) { headers = Enumerable.Range(0, pairs.Length / 2).Select(i => new[] { pairs[2 * i], pairs[2 * i + 1] }).ToArray(); }
        public override string GetRemoteAddress() => "127.0.0.1";
        public override string[][] GetUnknownRequestHeaders() => headers;
        public override string GetUnknownRequestHeader(string name) => headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];
    }

    static HttpContext Authorize(params string[] headers)
    {
        // What the ASP.NET host sets for a site at "/" before the first request.
        AppDomain.CurrentDomain.SetData(".appVPath", "/"); AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
        var context = new HttpContext(new Request("Default.aspx", headers));
        // Authorize is private and static, so it is reached by reflection. Invoke wraps what it
        // throws in TargetInvocationException, so a 403 is matched on InnerException. Any other
        // failure still fails the test.
        try { typeof(GatewayModule).GetMethod("Authorize", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { context }); }
        catch (TargetInvocationException e) when (e.InnerException is HttpException h && h.GetHttpCode() == 403) { return null; }
        return context;
    }

    [Fact]
    public void GatewayRefusesWithoutSecretAndAcceptsServerScope()
    {
        // Each run gets a fresh root, so the Delete in finally removes only this test's session
        // files.
        string secret = new string('a', 96), root = Path.Combine(Path.GetTempPath(), "gw-" + Guid.NewGuid().ToString("N")), session = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(root, session));
        // scope.json as the server's WebReportDesignerHost writes it (System.Text.Json, camel-case anonymous object)
        File.WriteAllText(Path.Combine(root, session, "scope.json"), "{\"company\":\"ACME\",\"userId\":7,\"expiresAt\":\"" + DateTime.UtcNow.AddHours(2).ToString("o") + "\",\"kind\":\"layout\"}");
        Environment.SetEnvironmentVariable("QUANTUM_DESIGNER_GATEWAY_SECRET", secret);
        Environment.SetEnvironmentVariable("QUANTUM_DESIGNER_SESSION_ROOT", root);
        try
        {
            // Session, company and user all match scope.json, but the gateway header is missing,
            // so the request must be refused with 403.
            Assert.Null(Authorize("X-Quantum-Designer-Session", session, "X-Quantum-Designer-Company", "ACME", "X-Quantum-Designer-User", "7"));
            // Company ACME and user 7 match scope.json, and expiresAt is two hours ahead, so the
            // scope is still live.
            var accepted = Authorize("X-Quantum-Designer-Gateway", secret, "X-Quantum-Designer-Session", session, "X-Quantum-Designer-Company", "ACME", "X-Quantum-Designer-User", "7");
            Assert.NotNull(accepted);
            // The accepted context carries the session directory for the handlers that run after
            // the gateway.
            Assert.Equal(Path.Combine(root, session), accepted.Items["QuantumDesignerDirectory"]);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void DashboardConnectionOpensWithIntegratedSecuritySspi()
    {
        string directory = Path.Combine(Path.GetTempPath(), "gw-" + Guid.NewGuid().ToString("N")), session = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(directory);
        AppDomain.CurrentDomain.SetData(".appVPath", "/"); AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
        // What the gateway leaves for a dashboard request, and the company connection as the server stores it.
        var context = new HttpContext(new Request("Dashboard.aspx")) { User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("7"), new[] { "ScopedReportDesigner" }) };
        context.Items["QuantumDesignerDirectory"] = directory; context.Items["QuantumDesignerSession"] = session;
        // The connection string is protected with the session id as entropy under CurrentUser
        // scope. It reads back only with the same session bytes and the same user.
        File.WriteAllBytes(Path.Combine(directory, "dashboard-connection.bin"), System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("Data Source=db;Initial Catalog=ERP;Integrated Security=SSPI"), System.Text.Encoding.UTF8.GetBytes(session), System.Security.Cryptography.DataProtectionScope.CurrentUser));
        // GetDataConnectionParameters is given only a name, so the request context it reads is set
        // here and cleared in finally.
        HttpContext.Current = context;
        try
        {
            var parameters = (DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters)new ScopedDashboardConnections().GetDataConnectionParameters("QuantumCompany");
            // Integrated Security=SSPI must come back as Windows authorization, not as a SQL
            // login.
            Assert.Equal(DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType.Windows, parameters.AuthorizationType);
        }
        finally { HttpContext.Current = null; Directory.Delete(directory, true); }
    }
}
