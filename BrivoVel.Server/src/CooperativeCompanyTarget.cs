/*
 * Immutable record with value equality, holding a company's id, name, database and cooperative
 * context; ELedger defaults to false and ELedgerStart to null.
 */
namespace BrivoVel.Server;

internal sealed record CooperativeCompanyTarget(
    int Id,
    string Name,
    string Database,
    CooperativeContext Context,
    bool ELedger = false,
    DateTime? ELedgerStart = null);
