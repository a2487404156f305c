/*
 * Records holding a product tree's header, lines and operations, once as a write request with
 * options and once as a snapshot of loose field maps.
 */
namespace BrivoVel.Server;

/// <summary>
/// Lines and Operations stay null when omitted; Mode defaults to "standard".
/// </summary>
internal sealed record ProductTreeWrite(string Scope, int Id, string Version, Dictionary<string, System.Text.Json.JsonElement> Header, RecipeRowWrite[]? Lines = null, RecipeRowWrite[]? Operations = null, string Mode = "standard", RecipeCopySource? CopyFrom = null, bool ConfirmLinkedDelete = false, bool AllowDuplicateLines = false);

internal sealed record ProductTreeSnapshot(Dictionary<string, object> Header, Dictionary<string, object>[] Lines, Dictionary<string, object>[] Operations)
{
    /// <summary>
    /// Images and Documents start as empty arrays unless set at construction.
    /// </summary>
    public Dictionary<string, object>[] Images { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] Documents { get; init; } = Array.Empty<Dictionary<string, object>>();
}
