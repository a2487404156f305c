using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// A screen's settings read company first, then screen: configuration
/// "Screens:&lt;code&gt;:Companies:&lt;company id&gt;:ReportPrintPreview", else "Screens:&lt;code&gt;:ReportPrintPreview", false when unset.
/// </summary>
internal sealed class HierarchicalOaConfig(Func<SqlConnection> system, ErpIdentityService identities, IConfiguration configuration)
{
    internal (string Screen, bool ReportPrintPreview) Read(int company, string screen)
        => (screen, configuration.GetValue<bool?>($"Screens:{screen}:Companies:{company}:ReportPrintPreview") ?? configuration.GetValue<bool>($"Screens:{screen}:ReportPrintPreview"));
}
