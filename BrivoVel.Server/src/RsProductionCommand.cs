/*
 * Command keyed by scope and version; its ids and quantity default to zero, and its minutes and
 * personnel to null.
 */
namespace BrivoVel.Server;

internal sealed record RsProductionCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    int OperationId = 0,
    int PositionId = 0,
    int ProductionId = 0,
    decimal Quantity = 0m,
    decimal? WorkMinutes = null,
    decimal? PauseMinutes = null,
    int[]? Personnel = null);
