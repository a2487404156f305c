/*
 * Immutable records that carry restaurant change batches and deletions, a user-and-company scope,
 * and a file payload.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record RestaurantChange(int Id, string Version, Dictionary<string, JsonElement> Values);

internal sealed record RestaurantBatch(string Scope, RestaurantChange[] Items);

internal sealed record RestaurantDelete(string Scope, int Id, string Version);

internal sealed record RetailAgentScope(int UserId, int CompanyId, string Company)
{
    /// <summary>
    /// Joins UserId and CompanyId with a hyphen: user 7 in company 3 gives "7-3".
    /// </summary>
    internal string Key => $"{UserId}-{CompanyId}";
}

/// <summary>
/// Format defaults to "raw" and Printer to null when omitted.
/// </summary>
internal sealed record RetailAgentFile(string Name, byte[] Content, string Format = "raw", string Printer = null);
