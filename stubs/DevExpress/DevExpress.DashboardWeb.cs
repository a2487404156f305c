// Stand-in for DevExpress.DashboardWeb (not served by any registry): a plain dashboard control that shows the dashboard
// XML its storage gives, the storage contract AllevikReportDesigner implements and the configurator Global.asax registers services with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;
using DevExpress.DataAccess.Web;
using DevExpress.Web;

namespace DevExpress.DashboardWeb
{
    public enum WorkingMode { Designer, ViewerOnly }
    public class DashboardInfo { public string ID { get; set; } public string Name { get; set; } }
    public interface IDashboardStorage
    {
        IEnumerable<DashboardInfo> GetAvailableDashboardsInfo();
        XDocument LoadDashboard(string dashboardID);
        void SaveDashboard(string dashboardID, XDocument dashboard);
    }
    public class DataLoadingWebEventArgs : EventArgs
    {
        public DataLoadingWebEventArgs(string dataSourceName) { DataSourceName = dataSourceName; }
        public string DataSourceName { get; }
        public object Data { get; set; }
    }
    public delegate void DataLoadingWebEventHandler(object sender, DataLoadingWebEventArgs e);

    /// <summary>The services of dashboards whose control uses the configurator.</summary>
    public class DashboardConfigurator
    {
        public static DashboardConfigurator Default { get; } = new DashboardConfigurator();
        public IDashboardStorage DashboardStorage { get; private set; }
        public IDataSourceWizardConnectionStringsProvider ConnectionStringsProvider { get; private set; }
        public void SetDashboardStorage(IDashboardStorage dashboardStorage) { DashboardStorage = dashboardStorage; }
        public void SetConnectionStringsProvider(IDataSourceWizardConnectionStringsProvider provider) { ConnectionStringsProvider = provider; }
    }

    public class ASPxDashboard : ASPxWebControl
    {
        IDashboardStorage storage;
        public bool UseDashboardConfigurator { get; set; }
        public WorkingMode WorkingMode { get; set; }
        /// <summary>
        /// These switches are stored but never read when rendering, unlike DevExpress.
        /// </summary>
        public bool AllowCreateNewDashboard { get; set; } = true;
        public bool AllowOpenDashboard { get; set; } = true;
        public bool EnableSqlDataSource { get; set; } = true;
        public bool EnableJsonDataSource { get; set; } = true;
        public bool EnableOlapDataSource { get; set; } = true;
        public bool EnableFederationDataSource { get; set; } = true;
        public bool AllowExecutingCustomSql { get; set; }
        public string InitialDashboardId { get; set; }
        /// <summary>
        /// Never raised here; DevExpress raises it to ask for a data source's data.
        /// </summary>
        public event DataLoadingWebEventHandler DataLoading;
        public void SetDashboardStorage(IDashboardStorage dashboardStorage) { storage = dashboardStorage; }
        /// <summary>Shows the initial dashboard (else the storage's first) as its XML, with the working mode.</summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            var source = UseDashboardConfigurator ? DashboardConfigurator.Default.DashboardStorage : storage;
            if (source == null) return;
            string id = InitialDashboardId ?? source.GetAvailableDashboardsInfo().Select(d => d.ID).FirstOrDefault();
            if (id == null) return;
            writer.AddAttribute("data-dashboard-id", id); writer.AddAttribute("data-working-mode", WorkingMode.ToString());
            writer.RenderBeginTag(HtmlTextWriterTag.Pre); writer.WriteEncodedText(source.LoadDashboard(id).ToString()); writer.RenderEndTag();
        }
    }
}
