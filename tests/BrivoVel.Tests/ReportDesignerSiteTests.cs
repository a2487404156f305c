using System.Net;
using System.Text;
using System.Xml.Linq;
using BrivoVel.Server;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>
/// The report designer site (002, built into the server's Configuration/ReportDesigner) started the way the server
/// starts it: WebReportDesignerHost with Erp:IisExpressPath at the IIS Express stand-in (stubs/IisExpress), which runs
/// the site under mono.
/// </summary>
public sealed class ReportDesignerSiteTests : IDisposable
{
    sealed class Environment(string root) : IWebHostEnvironment
    {
        public string ContentRootPath { get; set; } = root; public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string WebRootPath { get; set; } = root; public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "Server"; public string EnvironmentName { get; set; } = "Production";
    }

    readonly string contentRoot = Directory.CreateTempSubdirectory("designer-").FullName;
    readonly WebReportDesignerHost host;

    public ReportDesignerSiteTests()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory); var configuration = dir.Parent!.Name;
        while (!File.Exists(Path.Combine(dir.FullName, "BrivoVel.slnx"))) dir = dir.Parent!;
        host = new WebReportDesignerHost(new Environment(contentRoot), new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Erp:IisExpressPath"] = Path.Combine(dir.FullName, "stubs", "IisExpress", "bin", configuration, "net48", "iisexpress"),
            ["Erp:WebReportDesignerRoot"] = Path.Combine(dir.FullName, "BrivoVel.Server", "bin", configuration, "net10.0", "Configuration", "ReportDesigner"),
        }).Build());
    }

    public void Dispose() { host.Dispose(); Directory.Delete(contentRoot, true); }

    // The session's page as the server's proxy route gets it.
    async Task<string> Page(WebReportDesignSession session)
    {
        var context = new DefaultHttpContext(); context.Request.Method = "GET"; context.Response.Body = new MemoryStream();
        await host.Proxy(session, "", context, CancellationToken.None);
        Assert.Equal(200, context.Response.StatusCode);
        return WebUtility.HtmlDecode(Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public async Task Excel_engine_page_shows_the_session_workbook_and_a_request_without_the_gateway_secret_is_refused()
    {
        // The snapshot ExcelEngineService hands the host: the workbook's name, its formula definitions and whether it may be saved (an empty workbook here).
        var session = await host.Create(7, 1, "001", "excel-engine", "", [], new Dictionary<string, object?> { ["name"] = "Bütçe 2026.xlsx", ["calculate"] = false, ["definitions"] = new List<object>(), ["allowSave"] = true }, CancellationToken.None);
        Assert.Contains("<strong>Bütçe 2026.xlsx</strong>", await Page(session));

        // The site itself, asked for the same session without the gateway secret.
        var config = Directory.GetFiles(Path.Combine(contentRoot, "App_Data"), "applicationhost.config", SearchOption.AllDirectories).Single();
        var port = XDocument.Load(config).Descendants("binding").Single().Attribute("bindingInformation")!.Value.Split(':')[1];
        using var client = new HttpClient();
        using var bare = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/ExcelEngine.aspx");
        bare.Headers.Add("X-Quantum-Designer-Session", session.Id.ToString("N")); bare.Headers.Add("X-Quantum-Designer-Company", "001"); bare.Headers.Add("X-Quantum-Designer-User", "7");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(bare)).StatusCode);
    }

    [Fact]
    public async Task Report_designer_opens_the_session_layout_through_the_storage_global_asax_registers()
    {
        var layout = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"CariEkstre\"><Bands><Item1 ControlType=\"DetailBand\" Name=\"Detail\" HeightF=\"20\" /></Bands></XtraReportsLayoutSerializer>");
        var session = await host.Create(7, 1, "001", "layout", "", layout, null, CancellationToken.None);
        var page = await Page(session);
        Assert.Contains($"data-report-url=\"{session.Id:N}\"", page);
        Assert.Contains("Name=\"CariEkstre\"", page);
    }

    [Fact]
    public async Task A_designer_that_could_not_be_launched_is_reported_again_on_the_next_open()
    {
        // An IIS Express that cannot be run (an empty file without the execute right), beside the templates and the designer build the host looks for.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BrivoVel.slnx"))) dir = dir.Parent!;
        var iis = Path.Combine(contentRoot, "iis"); var templates = Path.Combine(iis, "config", "templates", "PersonalWebServer"); var designer = Path.Combine(contentRoot, "designer");
        Directory.CreateDirectory(templates); Directory.CreateDirectory(Path.Combine(designer, "bin"));
        foreach (var file in new[] { "applicationhost.config", "aspnet.config", "redirection.config" }) File.Copy(Path.Combine(dir.FullName, "stubs", "IisExpress", "config", "templates", "PersonalWebServer", file), Path.Combine(templates, file));
        File.WriteAllText(Path.Combine(iis, "iisexpress"), ""); File.WriteAllText(Path.Combine(designer, "bin", "AllevikReportDesigner.dll"), "");
        using var broken = new WebReportDesignerHost(new Environment(contentRoot), new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:IisExpressPath"] = Path.Combine(iis, "iisexpress"), ["Erp:WebReportDesignerRoot"] = designer }).Build());
        for (var open = 0; open < 2; open++) Assert.Equal(503, (await Assert.ThrowsAsync<BrivoVel.Application.CardRuleException>(() => broken.Create(7, 1, "001", "layout", "", [], null, CancellationToken.None))).Status);
    }
}
