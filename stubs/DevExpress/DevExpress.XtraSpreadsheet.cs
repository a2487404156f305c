// Stand-in for DevExpress.XtraSpreadsheet (not served by any registry): only the members 002 calls.
namespace DevExpress.XtraSpreadsheet
{
    public enum DocumentCapability { Default, Disabled, Enabled, Hidden }
}
