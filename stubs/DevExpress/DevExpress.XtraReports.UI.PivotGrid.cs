// Stand-in for DevExpress.XtraReports.UI.PivotGrid (not served by any registry): only the types that the project's files call.
using DevExpress.Utils;

namespace DevExpress.XtraReports.UI.PivotGrid
{
    public class XRPivotGridField
    {
        public string FieldName { get; set; }
        public FormatInfo CellFormat { get; } = new FormatInfo();
        public FormatInfo ValueFormat { get; } = new FormatInfo();
        public FormatInfo GrandTotalCellFormat { get; } = new FormatInfo();
    }
}
