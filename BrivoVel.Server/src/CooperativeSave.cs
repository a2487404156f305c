/*
 * Immutable save request carrying its values as unparsed JSON elements keyed by name.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record CooperativeSave(int Id, string Version, string Scope,
    Dictionary<string, JsonElement> Values,
    Dictionary<string, JsonElement>[]? Family = null,
    string? Image = null,
    bool ImageChanged = false,
    CooperativeReceiptLine[]? Lines = null);
