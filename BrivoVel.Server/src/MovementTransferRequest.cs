/*
 * Record carrying a source and a target, with an optional version and scope; Confirmed is false
 * unless set.
 */
namespace BrivoVel.Server;

internal sealed record MovementTransferRequest(
    string Source,
    string Target,
    string? Version = null,
    string? Scope = null,
    bool Confirmed = false);
