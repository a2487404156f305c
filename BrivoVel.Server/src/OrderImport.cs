/*
 * Declares sealed records that carry an order import ticket and its plan.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record OrderImportTicket(
    string Scope,
    string Mode,
    string Input,
    string Plan,
    string Context,
    DateTime Expires,
    string Nonce
);

/// <summary>
/// Record equality compares these arrays by reference, not by their elements.
/// </summary>
internal sealed record OrderImportPlan(
    OrderImportLine[] Lines,
    OrderImportGroup[] Groups,
    string Stamp
);
