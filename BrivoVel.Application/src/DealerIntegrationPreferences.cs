/*
 * Immutable record holding a minute count that defaults to 30, plus an optional int array.
 */
namespace BrivoVel.Application;

public sealed record DealerIntegrationPreferences(
    int Minutes = 30,
    int[]? Dealers = null);
