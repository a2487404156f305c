// Stand-in for DevExpress.XtraReports.Web (not served by any registry): only the types 002 names.
namespace DevExpress.XtraReports.Web
{
    /// <summary>A report held for the document viewer between requests.</summary>
    public class CachedReportSourceWeb
    {
        public CachedReportSourceWeb(DevExpress.XtraReports.UI.XtraReport report) { Report = report; }
        public DevExpress.XtraReports.UI.XtraReport Report { get; }
    }
}
