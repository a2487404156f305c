// Stand-in for DevExpress.DashboardCommon (not served by any registry): a dashboard that holds data sources and writes them as XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DevExpress.DashboardCommon
{
    public abstract class DashboardDataSource { public string Name { get; set; } public string ComponentName { get; set; } internal abstract string ElementName { get; } }
    public class DashboardObjectDataSource : DashboardDataSource { internal override string ElementName { get { return "ObjectDataSource"; } } }

    public class Dashboard : IDisposable
    {
        public List<DashboardDataSource> DataSources { get; } = new List<DashboardDataSource>();
        /// <summary>The Dashboard element with one element per data source under DataSources.</summary>
        public XDocument SaveToXDocument()
        {
            return new XDocument(new XElement("Dashboard",
                new XElement("Title", new XAttribute("Text", "Dashboard")),
                new XElement("DataSources", DataSources.Select(s => new XElement(s.ElementName, new XAttribute("ComponentName", s.ComponentName ?? ""), new XAttribute("Name", s.Name ?? ""))))));
        }
        public void Dispose() { DataSources.Clear(); }
    }
}
