/*
 * Pivot layout holding row, column and data field names, per-field filters, sort directions and
 * collapsed entries.
 */
namespace BrivoVel.Server;

/// <summary>
/// When omitted, the chart is Bar, selection-only is on, and both row and column totals are shown.
/// </summary>
internal sealed record PivotLayout(string[] Rows, string[] Columns, string[] Data, Dictionary<string, string[]> Filters, Dictionary<string, bool> Descending, string[] Collapsed, string Chart = "Bar", bool RowsAsSeries = false, bool SelectionOnly = true, bool RowTotals = true, bool ColumnTotals = true, Dictionary<string, string[]> Excluded = null!, bool IsDefault = false);
