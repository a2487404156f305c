/*
 * Holds the records that define a service report and the request that runs one. ServiceReportMode
 * turns its integer ErpMode into category flags and a sign. The request carries a date range,
 * usage and sector lists, a scope and optional movement filters.
 */
namespace BrivoVel.Application;

public sealed record ServiceReportMode(
    string Code,
    string Title,
    int ErpMode,
    int[]? Types,
    string[]? Rows,
    string[]? Columns,
    string[]? Totals,
    string[]? Filters)
{
    public bool ConsignmentFilter => UnifiedSales || ErpMode == 13;
    public bool UnifiedSales => ErpMode is 1 or 2 or 3;
    public bool Returns => ErpMode is 4 or 5 or 6;
    /// <summary>
    /// Pattern `and` binds tighter than `or`, so this matches 1–5, 7–9, 100 and 101, and not 6.
    /// </summary>
    public bool Materials => ErpMode is >= 1 and <= 5 or >= 7 and <= 9 or 100 or 101;
    public bool Purchases => ErpMode is 7 or 8 or 9 or 101;
    /// <summary>
    /// Purchases is checked first, so mode 7 gives 1 even though it is also Materials. Mode 4 gives
    /// -1, and mode 10 gives 1.
    /// </summary>
    public int Sign => Purchases ? 1 : Materials || Returns ? -1 : 1;
}

public sealed record SalesMovementFilters(
    string? MaterialFrom = null,
    string? MaterialTo = null,
    string? Category = null,
    string? CustomerFrom = null,
    string? CustomerTo = null,
    string[]? Groups = null,
    string? CustomerSpecialCode = null,
    int Hidden = 0);

public sealed record ServiceReportRequest(
    string Code,
    DateOnly From,
    DateOnly To,
    int[]? Usages,
    int[]? Sectors,
    string Scope,
    SalesMovementFilters? Movement = null,
    bool ExcludeConsignmentShipments = false);
