/*
 * Record pairing a kind string with From and To dates.
 */
namespace BrivoVel.Application;

public sealed record FlowConsoleFilter(string Kind, DateOnly From, DateOnly To);
