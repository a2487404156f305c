/*
 * Record pairing a date with a scope, a version and a program string that has a default.
 */
namespace BrivoVel.Server;

internal sealed record PersonnelDailyTransfer(DateOnly Date, string Scope, string Version, string Program = "7-4-3");
