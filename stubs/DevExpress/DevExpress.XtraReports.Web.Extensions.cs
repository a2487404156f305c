// Stand-in for DevExpress.XtraReports.Web.Extensions (not served by any registry): the report storage base AllevikReportDesigner derives from.
using System.Collections.Generic;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web.Extensions
{
    /// <summary>By default no URL is valid and nothing can be stored.</summary>
    public abstract class ReportStorageWebExtension
    {
        /// <summary>The storage the designer reads and writes reports through (Global.asax registers it).</summary>
        public static ReportStorageWebExtension Current { get; private set; }
        public static void RegisterExtensionGlobal(ReportStorageWebExtension extension) { Current = extension; }
        public virtual bool IsValidUrl(string url) { return false; }
        public virtual bool CanSetData(string url) { return false; }
        public virtual Dictionary<string, string> GetUrls() { return new Dictionary<string, string>(); }
        public virtual byte[] GetData(string url) { throw new System.InvalidOperationException("No report storage is registered."); }
        public virtual void SetData(XtraReport report, string url) { throw new System.InvalidOperationException("No report storage is registered."); }
        public virtual string SetNewData(XtraReport report, string defaultUrl) { throw new System.InvalidOperationException("No report storage is registered."); }
    }
}
