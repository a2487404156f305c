/*
 * Request body for the Cash posting POST route, holding Scope and Version strings.
 */
namespace BrivoVel.Server;

internal sealed record CashPostingSave(string Scope, string Version);
