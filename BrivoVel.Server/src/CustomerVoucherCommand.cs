/*
 * Immutable id, scope and version, with a confirmation flag that defaults to false.
 */
using System;

namespace BrivoVel.Server;

internal sealed record CustomerVoucherCommand(
    int Id, 
    string Scope,
    string Version,
    bool Confirmed = false
);
