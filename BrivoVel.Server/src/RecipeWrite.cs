using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// A recipe write. The header arrives as JSON values keyed by field name.
/// </summary>
internal sealed record RecipeWrite(
    string Scope,
    int Id,
    string Version,
    Dictionary<string, JsonElement> Header,
    RecipeRowWrite[]? Lines = null,
    RecipeRowWrite[]? Packaging = null,
    RecipeRowWrite[]? Expenses = null,
    RecipeRowWrite[]? Byproducts = null,
    RecipeRowWrite[]? Stages = null,
    string NumberMode = "manual",
    int NumberTemplateId = 0,
    string? CreationToken = null,
    string? Mode = null,
    RecipeRowWrite[]? CommonOutputs = null,
    RecipeRowWrite[]? Quality = null,
    RecipeCopySource? CopyFrom = null,
    bool PricesUpdated = false);

/// <summary>
/// Source recipe for a copy.
/// </summary>
internal sealed record RecipeCopySource(
    string Kind,
    int Id,
    string Version,
    bool ChangeRequest = false);

/// <summary>Identity of the recipe saved or created in the transaction.</summary>
internal sealed record RecipeSaved(int Id, int[] StageIds);

/// <summary>Identity of a recipe row to close.</summary>
internal sealed record RecipeClose(string Scope, int Id, string? CreationToken);
