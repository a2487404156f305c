/*
 * Immutable records holding an operational entry with its serials and per-line consumption
 * serials, and an edit with its material lines.
 */
namespace BrivoVel.Server;

/// <summary>
/// Quantity, Preparation, UnitMinutes and Waste are nullable strings, so these records neither
/// parse nor check numbers.
/// </summary>
internal sealed record OperationalEntry(
    string? Scope, string? Version, DateTime Date, string? Quantity, string? Preparation, string? UnitMinutes,
    string? Waste, string? WasteReason, int Machine, int Station, int Personnel, int[]? Serials,
    OperationalConsumptionSerials[]? Consumption
);

internal sealed record OperationalConsumptionSerials(int Line, int[]? Serials);

internal sealed record OperationalEdit(
    string? Scope, string? Version, bool Add, int Definition, int Sequence, OperationalMaterialLine[]? Lines
);

internal sealed record OperationalMaterialLine(
    int Id, int Material, string? Quantity, string? Unit, int Sequence, decimal Factor, string? Warehouse, int Quality, string? Description
);
