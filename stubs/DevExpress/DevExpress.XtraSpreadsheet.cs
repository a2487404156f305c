// Stand-in for DevExpress.XtraSpreadsheet (not served by any registry): only the members AllevikReportDesigner calls.
namespace DevExpress.XtraSpreadsheet
{
    public enum DocumentCapability { Default, Disabled, Enabled, Hidden }
}
