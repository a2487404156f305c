/*
 * Declares records that bundle loosely typed state, a snapshot pairing it with a document and
 * options, and a one-string execute request.
 */
namespace BrivoVel.Server;

using System.Collections.Generic;
using BrivoVel.Application;

/// <summary>
/// Record equality compares these dictionaries and the list by reference, so copies with equal
/// contents are not equal records.
/// </summary>
internal sealed record PelbetraState
    (
    Dictionary<string,object> Customer,
    Dictionary<string,object> Branch,
    Dictionary<string,object> Sales,
    Dictionary<string,object> Warehouse,
    Dictionary<string,object> Project,
    Dictionary<string,object> Existing,
    Dictionary<string,object> Product,
    List<Dictionary<string,object>> Materials,
    string                    Match,
    Dictionary<string,object> Account
    );

internal sealed record PelbetraSnapshot
    (
    PelbetraDocument Document,
    PelbetraOptions  Options,
    PelbetraState    State,
    string Scope,
    string Batch,
    long   Expiry
    );

internal sealed record PelbetraExecute
    (
    string Ticket
    );
