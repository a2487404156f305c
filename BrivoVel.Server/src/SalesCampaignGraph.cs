using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>Record graph of a sales campaign: header, lines, customers, alternatives and quotas.
/// <see cref="Version"/> is the SHA-256 hex digest of the graph's JSON form.</summary>
internal sealed record SalesCampaignGraph(
    Dictionary<string, object> Header,
    List<Dictionary<string, object>> Lines,
    List<Dictionary<string, object>> Customers,
    List<Dictionary<string, object>> Alternatives,
    List<Dictionary<string, object>> Quotas)
{
    /// <summary>
    /// Recomputed on every read. Dictionary insertion order changes the JSON and so the digest.
    /// Result is 64 uppercase hex characters.
    /// </summary>
    internal string Version => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Header, Lines, Customers, Alternatives, Quotas })));
}
