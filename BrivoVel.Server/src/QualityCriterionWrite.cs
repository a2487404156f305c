/*
 * Carries a scoped, versioned record's header, kept as raw JSON values by key, together with its
 * lines.
 */
using System.Collections.Generic;

namespace BrivoVel.Server;

/// <summary>
/// When the two copy source values are omitted, they default to 0 and null.
/// </summary>
internal sealed record QualityCriterionWrite(
    string Scope, int Id, string Version,
    Dictionary<string, System.Text.Json.JsonElement> Header,
    QualityCriterionLine[] Lines,
    int CopySourceId = 0, string? CopySourceVersion = null);
