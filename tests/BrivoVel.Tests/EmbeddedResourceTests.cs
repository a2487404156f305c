using System.Reflection;
using BrivoVel.Application;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace BrivoVel.Tests;

// Resources the server embeds: the database and licensing scripts (WebDatabaseInstaller, WebServerLicenseStore,
// WebLicenseRegistrationStore) and the customer console dashboards (CustomerConsoleService).
public sealed class EmbeddedResourceTests
{
    static readonly Assembly Server = typeof(Program).Assembly;

    [Fact]
    public void Every_script_the_installer_runs_is_embedded_and_parses()
    {
        // Scripts is private and static and is reached by reflection, so renaming it or changing
        // its three bool parameters fails this test at run time, not at compile time.
        var scripts = Server.GetType("BrivoVel.Server.WebDatabaseInstaller")!.GetMethod("Scripts", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Each script name returned for these three flag sets must exist as the resource
        // Quantum.Database.<name>.sql.
        var asked = new[] { (true, false, true), (false, false, true), (true, true, false) }
            .SelectMany(x => (string[])scripts.Invoke(null, [x.Item1, x.Item2, x.Item3])!).Select(x => "Quantum.Database." + x + ".sql")
            .Concat(new[] { "009", "010", "011", "012", "013", "014", "016", "020" }.Select(x => "Quantum.Licensing." + x + ".sql"));
        var names = Server.GetManifestResourceNames();
        Assert.Empty(asked.Except(names));
        // Every embedded .sql is parsed, not only the ones asked for, so a broken script nobody
        // lists still fails.
        foreach (var name in names.Where(x => x.EndsWith(".sql", StringComparison.Ordinal)))
        {
            using var reader = new StreamReader(Server.GetManifestResourceStream(name)!);
            // true turns quoted identifiers on for the T-SQL parser.
            new TSql160Parser(true).Parse(reader, out var errors);
            Assert.True(errors.Count == 0, name + ": " + string.Join("; ", errors.Select(e => $"{e.Line}:{e.Column} {e.Message}")));
        }
    }

    [Theory]
    [InlineData("sales")]
    [InlineData("purchases")]
    public void Customer_console_template_is_scoped_to_the_customer_and_company(string mode)
    {
        using var stream = Server.GetManifestResourceStream($"Quantum.CustomerConsole.{mode}.xml")!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var layout = System.Text.Encoding.UTF8.GetString(CustomerConsoleRules.Layout(copy.ToArray(), new CustomerConsoleRequest(mode, new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 31)), 7, "001", "C-7"));
        // The layout is XML, so the quotes around 001 may come out as &apos;. They are turned back
        // into quotes before matching.
        Assert.Contains("Cariler.CariId=7 AND Cariler.SirketKodu=N'001'", layout.Replace("&apos;", "'"));
        Assert.Contains("Value=\"C-7\"", layout);
    }
}
