// Stand-in for DevExpress.XtraReports.Web (not served by any registry): only the types AllevikReportDesigner names, and a plain
// report designer control that shows the layout the registered report storage gives for its URL.
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using DevExpress.Web;
using DevExpress.XtraReports.Web.Extensions;
using DevExpress.XtraReports.Web.ReportDesigner;
using DevExpress.XtraReports.Web.ReportDesigner.Services;

namespace DevExpress.XtraReports.Web
{
    /// <summary>A report held for the document viewer between requests.</summary>
    public class CachedReportSourceWeb
    {
        public CachedReportSourceWeb(DevExpress.XtraReports.UI.XtraReport report) { Report = report; }
        public DevExpress.XtraReports.UI.XtraReport Report { get; }
    }

    /// <summary>
    /// Opens the report the registered storage holds under a URL and shows its layout XML (no designing). A storage
    /// error is shown with the message of the registered designer exception handler.
    /// </summary>
    public class ASPxReportDesigner : ASPxWebControl
    {
        string url, layout, error;
        public void OpenReport(string reportUrl)
        {
            url = reportUrl;
            try { layout = Encoding.UTF8.GetString(ReportStorageWebExtension.Current.GetData(reportUrl)); }
            catch (Exception failure) when (!(failure is HttpException)) { error = DefaultReportDesignerContainer.Resolve<ReportDesignerExceptionHandler>().GetExceptionMessage(failure); }
        }
        protected override void AddAttributesToRender(HtmlTextWriter writer) { base.AddAttributesToRender(writer); if (url != null) writer.AddAttribute("data-report-url", url); }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (error != null) { writer.AddAttribute("role", "alert"); writer.RenderBeginTag(HtmlTextWriterTag.P); writer.WriteEncodedText(error); writer.RenderEndTag(); }
            if (layout != null) { writer.RenderBeginTag(HtmlTextWriterTag.Pre); writer.WriteEncodedText(layout); writer.RenderEndTag(); }
        }
    }
}
