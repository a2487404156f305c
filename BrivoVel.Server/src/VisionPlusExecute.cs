/*
 * Positional record that bundles a scope, a ticket string and the options for one call.
 */
namespace BrivoVel.Server;

internal sealed record VisionPlusExecute (
    string Scope,
    string Ticket,
    VisionPlusOptions Options);
