/*
 * Immutable positional records carry sales figures: named share rows, monthly rows, and a detail
 * record that bundles both with totals.
 */
namespace BrivoVel.Application;

public sealed record class MapSalesShare(string Name, decimal Net, decimal Gross, decimal Share);

public sealed record class MapSalesMonth(string Month, decimal Net, decimal Sales, decimal Returns, decimal Revenue);

/// <summary>
/// Record equality compares the Sales, Returns and Months arrays by reference, not by their
/// contents.
/// </summary>
public sealed record class MapSalesDetail(MapSalesShare[] Sales, MapSalesShare[] Returns, MapSalesMonth[] Months, decimal Net, decimal GrossSales, decimal GrossReturns, decimal Revenue);
