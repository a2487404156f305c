/*
 * Positional record grouping an order graph, a line row, a nullable material row, lot and plan
 * rows, and a version string.
 */
namespace BrivoVel.Server;

internal sealed record OrderLotState(
    OrderGraph Graph,
    Dictionary<string, object?> Line,
    Dictionary<string, object?>? Material,
    List<Dictionary<string, object?>> Lots,
    List<Dictionary<string, object?>> Plans,
    string Version);
