/*
 * Two immutable records carry recipe-save input: the rows to write, and the caller's identity and
 * permission flags.
 */
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Values keys field names to raw JSON; Controls nests child rows; Basis defaults to "quantity".
/// </summary>
internal sealed record RecipeRowWrite(
    int Id,
    Dictionary<string, JsonElement> Values,
    string Basis = "quantity",
    RecipeRowWrite[]? Controls = null,
    int CopyStageId = 0,
    int CopyLineId = 0);

/// <summary>
/// Omitted optional flags default to false; Policy defaults to null.
/// </summary>
internal sealed record ProductionRecipeContext(
    string Company,
    int UserId,
    string Login,
    string Name,
    string Scope,
    CustomerAccess Access,
    bool Admin,
    bool OwnOnly,
    bool CanPrices,
    bool MainUnitWeights = false,
    Dictionary<string, object?>? Policy = null,
    bool AdvancedRecipes = false);
