/*
 * Immutable record carrying program, scope, date, department and a new-record flag.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record FixedAssetDocumentDateInput(
    string Program,
    string Scope,
    DateTime Date,
    string Department,
    bool NewRecord);
