/*
 * Immutable record holding a date range, scope, version and confirmation flag, compared by value.
 */
namespace BrivoVel.Server;

internal sealed record DocumentAccountingBulkSave(
    DateOnly From,
    DateOnly To,
    string Scope,
    string Version,
    bool Confirmed);
