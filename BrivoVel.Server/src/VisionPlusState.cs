/*
 * Holds five optional string-keyed dictionaries, with Materials nesting one per key; record
 * equality compares these dictionaries by reference, not by contents.
 */
namespace BrivoVel.Server;

internal sealed record VisionPlusState (
    Dictionary<string, object>? Customer,
    Dictionary<string, object>? Branch,
    Dictionary<string, object>? Sales,
    Dictionary<string, object>? Existing,
    Dictionary<string, Dictionary<string, object>>? Materials);
