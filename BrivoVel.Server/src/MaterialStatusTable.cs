/*
 * Immutable record holding a titled material table: its column definitions and rows, one
 * dictionary per row.
 */
using BrivoVel.Contracts;
using System.Text.Json;
namespace BrivoVel.Server;

internal sealed record MaterialStatusTable(string Key, string Title, string FormKey, string GridKey,
    MaterialColumn[] Columns, List<Dictionary<string, object?>> Items);
