/*
 * Immutable record of four strings, where Code and ModuleId default to empty.
 */
namespace BrivoVel.Application;

public sealed record BandMenuPreference(
    string Kind,
    string Name,
    string Code = "",
    string ModuleId = "");
