/*
 * Immutable request and context records for sectoral definitions: batched versioned row writes
 * with raw JSON values, and versioned deletes, each tagged with the session scope.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record SectoralDefinitionContext(string Company, int UserId, string UserName, string Scope);
internal sealed record SectoralDefinitionWrite(int Id, string Version, Dictionary<string, JsonElement> Values);
internal sealed record SectoralDefinitionBatch(string Scope, SectoralDefinitionWrite[] Items);
internal sealed record SectoralDefinitionDelete(string Scope, int Id, string Version);
