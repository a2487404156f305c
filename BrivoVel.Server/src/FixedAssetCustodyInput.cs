/*
 * Immutable positional record carrying scope, person, asset, quantity, text fields and a command
 * array.
 */
namespace BrivoVel.Server;

/// <summary>
/// Assets defaults to null when omitted, so consumers must handle its absence.
/// </summary>
internal sealed record FixedAssetCustodyInput(
    string Scope,
    int Person,
    int Asset,
    decimal Quantity,
    string Description,
    string Action,
    BrivoVel.Application.FixedAssetCommand[] Records,
    int[]? Assets = null);
