/*
 * Immutable record of two strings, Scope and Version, compared by value.
 */
namespace BrivoVel.Server;

internal sealed record ChequePostingSave(string Scope, string Version);
