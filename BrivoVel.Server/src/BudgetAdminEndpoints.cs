/*
 * Turns budget-target rows into a printable report snapshot. A fixed field table renames each
 * row's English keys (such as target and sales) to the report's column names and types each
 * column. The grouping argument picks the layout. The lookup query record carries paging and sort
 * defaults: page 1, 100 per page, sorted by code ascending.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed record BudgetLookupQuery(int Kind, string? Search = null, int Page = 1, int PageSize = 100, string Sort = "code", bool Descending = false, string? Filters = null);

internal static class BudgetTargetPrint
{
    internal static ReportDataSnapshot Snapshot(string grouping, IEnumerable<Dictionary<string, object?>> rows)
    {
        // Each tuple is (report column, source row key, column type), and its order sets the
        // column order. A row that lacks a key gets a null cell through GetValueOrDefault.
        var fields = new[]
        {
            ("urun_grup", "group", "string"),
            ("st_kod", "code", "string"),
            ("st_ad", "name", "string"),
            ("hedef", "target", "decimal"),
            ("satis", "sales", "decimal"),
            ("kalan", "remaining", "decimal"),
            ("realize", "realized", "decimal"),
            ("tur", "type", "string"),
            ("tarih_bas", "from", "dateTime"),
            ("tarih_bit", "to", "dateTime"),
            ("primoran", "commissionRate", "decimal"),
            ("primhakedis", "commission", "decimal")
        };
        // Only the exact string "product" selects the product layout. Any other grouping,
        // including "Product", falls back to the salesperson layout.
        return new ReportDataSnapshot("HedefraporYazdirma", "hedef", grouping == "product" ? "XtraReportBudgetTargetProduct" : "XtraReportBudgetTargetSalesperson",
            [new ReportDataTable("hedef",
                fields.Select(f => new ReportDataColumn(f.Item1, f.Item3)).ToArray(),
                rows.Select(row => fields.ToDictionary(f => f.Item1, f => row.GetValueOrDefault(f.Item2))).ToArray())]);
    }
}
