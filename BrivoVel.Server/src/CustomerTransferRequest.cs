/*
 * Request body for transfer preview and execute. Only Source and Target are required.
 */
namespace BrivoVel.Server;

internal sealed record CustomerTransferRequest(
    string Source,
    string Target,
    string? Version = null,
    string? Scope = null,
    bool Confirmed = false);
