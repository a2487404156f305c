/*
 * Immutable record carrying the fields of one warehouse trade document write.
 */
namespace BrivoVel.Server;

internal sealed record WarehouseTradeWrite(
    string Scope,
    int Id,
    string Version,
    string No,
    DateTime Date,
    string Description,
    int? LinkType,
    int? ExportId,
    int? ImportId);
