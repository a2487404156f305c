/*
 * Holds the column definitions, name maps, restricted names and summary-type map used for material
 * movements.
 */
namespace BrivoVel.Server;

internal sealed record MaterialMovementData(
    MaterialColumn[] Columns,
    Dictionary<string, string> Direct,
    Dictionary<string, string> Types,
    string[] Restricted,
    Dictionary<string, string> SummaryTypes);
