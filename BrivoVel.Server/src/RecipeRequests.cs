/*
 * Request and payload shapes for recipe operations. Commands identify a recipe by scope, id and
 * version, and a snapshot holds each recipe section as loosely typed key/value rows.
 */
namespace BrivoVel.Server;

/// <summary>
/// Confirm and DisablePrevious default to false when a caller omits them.
/// </summary>
internal sealed record RecipeCommand(string Scope, int Id, string Version, string Action, bool Confirm = false, bool DisablePrevious = false);

/// <summary>
/// Header is a single row, while every other section is an array of rows keyed by column name.
/// </summary>
internal sealed class RecipeSnapshot
{
    /// <summary>
    /// The six required sections must be set when the object is initialised, or compilation fails.
    /// </summary>
    public required Dictionary<string, object> Header { get; init; }
    public required Dictionary<string, object>[] Lines { get; init; }
    public required Dictionary<string, object>[] Packaging { get; init; }
    public required Dictionary<string, object>[] Expenses { get; init; }
    public required Dictionary<string, object>[] Byproducts { get; init; }
    public required Dictionary<string, object>[] Stages { get; init; }
    /// <summary>
    /// These six optional sections default to empty arrays, so a snapshot built without them yields
    /// zero rows instead of null.
    /// </summary>
    public Dictionary<string, object>[] CommonOutputs { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] CostCenters { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] Images { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] Documents { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] StageControls { get; init; } = Array.Empty<Dictionary<string, object>>();
    public Dictionary<string, object>[] Quality { get; init; } = Array.Empty<Dictionary<string, object>>();
}

/// <summary>
/// Id paired with a string version identifies one specific recipe version.
/// </summary>
internal sealed record RecipeVersionRef(int Id, string Version);

/// <summary>
/// Applies to all listed versions under one scope; Linked defaults to false.
/// </summary>
internal sealed record RecipeGuidePrices(string Scope, RecipeVersionRef[] Records, bool Linked = false);

/// <summary>
/// Wraps a RecipeWrite payload with Linked and Fifo flags, both defaulting to false.
/// </summary>
internal sealed record RecipeRefresh(RecipeWrite Recipe, bool Linked = false, bool Fifo = false);
