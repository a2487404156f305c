/*
 * Immutable records carrying an execution ticket, a document snapshot with state, scope and
 * expiry, and loosely typed business data.
 */
using System.Collections.Generic;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed record TorvafenExecute(string Ticket, bool Confirmed = false);
internal sealed record TorvafenSnapshot(TorvafenDocument Document, TorvafenOptions Options, string State, string Scope, long Expiry);
/// <summary>
/// Existing and SourceCustomer may be null; the other dictionaries and Materials are declared
/// non-nullable.
/// </summary>
internal sealed record TorvafenState(
    Dictionary<string, object?> Customer,
    Dictionary<string, object?> Sales,
    Dictionary<string, object?> Warehouse,
    Dictionary<string, object?> Project,
    Dictionary<string, object?>? Existing,
    List<Dictionary<string, object?>> Materials,
    Dictionary<string, object?>? SourceCustomer);
