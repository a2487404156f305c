/*
 * Immutable record with value equality holding an id, revision and scope; Legacy defaults to false
 * and Version to null.
 */
using System;

namespace BrivoVel.Server;

internal sealed record ServicePivotCommand(
    int Id,
    long Revision,
    string Scope,
    bool Legacy = false,
    string? Version = null);
