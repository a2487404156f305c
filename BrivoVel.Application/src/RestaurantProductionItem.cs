/*
 * Holds one production row: phase, material, recipe, required, produced and quantity amounts.
 */
using System.Data.Common;

namespace BrivoVel.Application;

public sealed record RestaurantProductionItem(
    int Phase, int MaterialId, int RecipeId, string Code, string Name,
    decimal Required, decimal Produced, decimal Quantity, string Note);
