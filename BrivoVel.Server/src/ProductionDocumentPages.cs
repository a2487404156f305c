/*
 * Declares immutable records: a context of company, user, access and permission flags with a
 * loosely typed policy map, document lines holding raw JSON values by key, and sequenced quality
 * checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Routing;

namespace BrivoVel.Server;

internal sealed record ProductionDocumentContext(
    string Company,
    int CompanyId,
    int UserId,
    string Login,
    string Name,
    string Scope,
    CustomerAccess Access,
    bool Admin,
    bool CanPrices,
    bool CanDeleteSerial,
    Dictionary<string, object?> Policy);

/// <summary>
/// Scale and ComponentSelection default to false when callers omit them.
/// </summary>
internal sealed record ProductionDocumentLine(int Id, Dictionary<string, JsonElement> Values, bool Scale = false, bool ComponentSelection = false);

internal sealed record ProductionDocumentQuality(int Sequence, string Criterion, string Expected, string Observed);
