// Stand-in for DevExpress.DashboardWeb (not served by any registry): a plain dashboard control and the storage contract 002 implements.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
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

    public class ASPxDashboard : ASPxWebControl
    {
        IDashboardStorage storage;
        public bool UseDashboardConfigurator { get; set; }
        public WorkingMode WorkingMode { get; set; }
        public bool AllowCreateNewDashboard { get; set; } = true;
        public bool AllowOpenDashboard { get; set; } = true;
        public bool EnableSqlDataSource { get; set; } = true;
        public bool EnableJsonDataSource { get; set; } = true;
        public bool EnableOlapDataSource { get; set; } = true;
        public bool EnableFederationDataSource { get; set; } = true;
        public bool AllowExecutingCustomSql { get; set; }
        public string InitialDashboardId { get; set; }
        public event DataLoadingWebEventHandler DataLoading;
        public void SetDashboardStorage(IDashboardStorage dashboardStorage) { storage = dashboardStorage; }
    }
}
