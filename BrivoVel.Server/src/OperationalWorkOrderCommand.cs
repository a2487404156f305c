/*
 * Immutable record holding one work order command's scope, action, selections and options.
 */
using System;

namespace BrivoVel.Server;

/// <summary>
/// Omitted options default to unconfirmed, no planned start, machine and station zero.
/// </summary>
internal sealed record OperationalWorkOrderCommand(
    string Scope,
    string Action,
    OperationalWorkOrderSelection[] Selected,
    bool Confirmed = false,
    DateTime? PlannedStart = null,
    int Machine = 0,
    int Station = 0);
