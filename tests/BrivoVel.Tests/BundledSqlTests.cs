using System.Reflection;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace BrivoVel.Tests;

// The database and licensing scripts the server embeds (WebDatabaseInstaller, WebServerLicenseStore, WebLicenseRegistrationStore).
public sealed class BundledSqlTests
{
    static readonly Assembly Server = typeof(Program).Assembly;

    [Fact]
    public void Every_script_the_installer_runs_is_embedded_and_parses()
    {
        var scripts = Server.GetType("BrivoVel.Server.WebDatabaseInstaller")!.GetMethod("Scripts", BindingFlags.Static | BindingFlags.NonPublic)!;
        var asked = new[] { (true, false, true), (false, false, true), (true, true, false) }
            .SelectMany(x => (string[])scripts.Invoke(null, [x.Item1, x.Item2, x.Item3])!).Select(x => "Quantum.Database." + x + ".sql")
            .Concat(new[] { "009", "010", "011", "012", "013", "014", "016", "020" }.Select(x => "Quantum.Licensing." + x + ".sql"));
        var names = Server.GetManifestResourceNames();
        Assert.Empty(asked.Except(names));
        foreach (var name in names.Where(x => x.EndsWith(".sql", StringComparison.Ordinal)))
        {
            using var reader = new StreamReader(Server.GetManifestResourceStream(name)!);
            new TSql160Parser(true).Parse(reader, out var errors);
            Assert.True(errors.Count == 0, name + ": " + string.Join("; ", errors.Select(e => $"{e.Line}:{e.Column} {e.Message}")));
        }
    }
}
