// Stand-in for DevExpress.Data (not served by any registry): only the types that the project's files call.
namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
    public enum SummaryItemType { Sum, Min, Max, Count, Average, Custom, None }
}
