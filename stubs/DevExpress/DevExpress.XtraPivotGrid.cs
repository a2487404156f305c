// Stand-in for DevExpress.XtraPivotGrid (not served by any registry): only the types that the project's files call.
namespace DevExpress.XtraPivotGrid
{
    public enum PivotArea { RowArea, ColumnArea, FilterArea, DataArea }
    public enum PivotSummaryType { Count, Sum, Min, Max, Average, StdDev, StdDevp, Var, Varp, Custom, CountDistinct, Median, Mode }
    public enum PivotFilterType { Excluded, Included }
    public enum PivotSortOrder { Ascending, Descending }
    public enum PivotGridValueType { Value, Total, GrandTotal, CustomTotal }
    public enum PivotDataProcessingEngine { Default, Legacy, LegacyOptimized, Optimized }
}
