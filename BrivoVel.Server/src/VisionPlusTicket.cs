/*
 * Record pairing a scope and document with an expiry time and stamp; ConnectionVersion defaults to
 * empty.
 */
namespace BrivoVel.Server;

internal sealed record VisionPlusTicket(
    string Scope,
    DateTime Expires,
    VisionPlusDocument Document,
    string Stamp,
    string ConnectionVersion = "");
