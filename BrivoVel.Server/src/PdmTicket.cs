/*
 * Immutable record pairing a fingerprint and an input string with an expiry time.
 */
using System;

namespace BrivoVel.Server;

internal sealed record PdmTicket(string Fingerprint, string Input, DateTime Expires);
