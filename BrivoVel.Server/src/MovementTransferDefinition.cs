/*
 * Holds two fixed transfer definitions, each tying a card table and its id column to a module
 * number, a relation list and a validator taken from a rules class.
 */
using System.Collections.Concurrent;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record MovementTransferDefinition(
    string CardTable,
    string IdColumn,
    string Name,
    int Module,
    IReadOnlyList<MovementTransferRelation> Relations,
    Action<string, string> Validate,
    int? MaximumRows = null)
{
    /// <summary>
    /// Of the two definitions, only this one sets MaximumRows, at 100000.
    /// </summary>
    internal static readonly MovementTransferDefinition Customer = new(
        "Cariler",
        "CariId",
        "cari",
        2,
        CustomerTransferRules.Relations,
        CustomerTransferRules.Validate,
        100000);

    /// <summary>
    /// MaximumRows is omitted here, so it stays null.
    /// </summary>
    internal static readonly MovementTransferDefinition Material = new(
        "Malzemeler",
        "MalzemeId",
        "malzeme",
        1,
        MaterialTransferRules.Relations,
        MaterialTransferRules.Validate);
}
