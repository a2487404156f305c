using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// A customer screen's settings, by screen code (its program code): configuration
/// "Screens:&lt;code&gt;:CreateDocumentNumbers", false when unset.
/// </summary>
internal sealed class CustomerScreenSettingsService(Func<SqlConnection> system, ErpIdentityService identities, IConfiguration configuration)
{
    internal (string Screen, bool CreateDocumentNumbers) Get(string screen) => (screen, configuration.GetValue<bool>($"Screens:{screen}:CreateDocumentNumbers"));
}
