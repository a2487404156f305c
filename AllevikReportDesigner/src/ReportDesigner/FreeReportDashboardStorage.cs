/*
 * Serves a single dashboard, id "report", to the DevExpress dashboard web control from files in
 * one directory. Loading reads free-draft.bin when present, else layout.repx, parses it as
 * restricted XML, and rewrites each data source into a freshly generated object data source that
 * keeps only its names and calculated fields. Saving reloads that result, forces its data sources
 * onto the incoming document and writes it through a temp file to free-draft.bin, so later loads
 * read the draft instead of the layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using BrivoVel.Shared;
namespace Quantum.ReportDesigner
{
    public sealed class FreeReportDashboardStorage : IDashboardStorage
    {
        readonly string directory;
        readonly DataTable table;
        /// <summary>
        /// When false, SaveDashboard rejects every save with a 403.
        /// </summary>
        readonly bool editable;
        public FreeReportDashboardStorage(string directory, DataTable table, bool editable)
        {
            this.directory = directory;
            this.table = table;
            this.editable = editable;
        }
        public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo()
        {
            return new[] { new DashboardInfo { ID = "report", Name = "Serbest Rapor" } };
        }
        public XDocument LoadDashboard(string id)
        {
            if (id != "report") throw new System.Web.HttpException(403, "Report scope required.");
            // The throwaway dashboard below exists to produce the XML for this data source, which
            // is then copied into the persisted document.
            var src = new DashboardObjectDataSource { Name = "Default Datasource", ComponentName = "dashboardObjectDataSource1" };
            using (var d = new Dashboard())
            {
                d.DataSources.Add(src);
                XDocument xd = d.SaveToXDocument();
                string draft = Path.Combine(directory, "free-draft.bin");
                // The draft written by SaveDashboard takes precedence over layout.repx; if neither
                // file exists, ReadAllBytes throws.
                byte[] bytes = File.ReadAllBytes(File.Exists(draft) ? draft : Path.Combine(directory, "layout.repx"));
                // An empty file yields the generated dashboard holding just the default data
                // source.
                if (bytes.Length == 0) { DashboardXmlPolicy.Presentation(xd); return xd; }
                XDocument persisted = Read(bytes);
                XElement existing = persisted.Root.Element("DataSources");
                if (existing == null) { existing = new XElement("DataSources"); persisted.Root.Add(existing); }
                // ToArray snapshots the children because ReplaceWith changes the collection during
                // the loop.
                foreach (XElement old in existing.Elements().ToArray())
                {
                    // Any other element type or name aborts the load, so a stored dashboard can
                    // only point at the default object source.
                    if (old.Name.LocalName != "ObjectDataSource" || (string)old.Attribute("Name") != "Default Datasource") throw new ArgumentException("Bu dashboard bağlı rapor sorgusu dışında bir veri kaynağı kullanıyor. Bu kaynak için web kapsam adaptörü bulunmuyor.");
                    XElement fresh = new XElement(xd.Root.Element("DataSources").Elements().Single());
                    // The ?? fallbacks keep the generated values when the stored element lacks the
                    // attribute.
                    fresh.SetAttributeValue("ComponentName", (string)old.Attribute("ComponentName") ?? src.ComponentName);
                    fresh.SetAttributeValue("Name", (string)old.Attribute("Name") ?? src.Name);
                    foreach (XElement calculations in old.Elements().Where(n => n.Name.LocalName == "CalculatedFields"))
                        fresh.Add(new XElement(calculations));
                    old.ReplaceWith(fresh);
                }
                // A document with an empty or missing DataSources element receives the generated
                // source, so the result is never left without one.
                if (!existing.Elements().Any()) existing.Add(xd.Root.Element("DataSources").Elements().Select(n => new XElement(n)));
                DashboardXmlPolicy.Presentation(persisted); return persisted;
            }
        }
        static XDocument Read(byte[] bytes)
        {
            // DTDs are refused, no external resources are resolved, and input over five million
            // characters fails to load.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 };
            using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes), settings))
            {
                XDocument document = XDocument.Load(reader);
                // A missing or non-Dashboard root is rejected before any data source processing.
                if (document.Root == null || document.Root.Name.LocalName != "Dashboard") throw new ArgumentException("Dashboard XML geçersiz.");
                return document;
            }
        }
        public void SaveDashboard(string id, XDocument document)
        {
            if (!editable || id != "report") throw new System.Web.HttpException(403, "Read only.");
            // The data sources come from the current load, so any sent by the client are
            // discarded, including calculated fields edited there; the stored ones are kept.
            XElement existing = LoadDashboard(id).Root.Element("DataSources");
            document.Root.Elements("DataSources").Remove();
            document.Root.Add(new XElement(existing));
            DashboardXmlPolicy.Presentation(document);
            Atomic(Path.Combine(directory, "free-draft.bin"), Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
        }
        public static void Atomic(string path, byte[] bytes)
        {
            // Writing to a sibling temp file first leaves the existing target untouched if the
            // write fails; a leftover .tmp is simply overwritten. Replace swaps it in without a
            // backup, and Move is used when no target exists yet.
            string temp = path + ".tmp"; File.WriteAllBytes(temp, bytes);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
