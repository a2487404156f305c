/*
 * Serves exactly one dashboard per request, with every file read from or written to the request's
 * own directory. Reads of the editable, customer-console and name settings each re-parse
 * dashboard-scope.json. Loading checks the requested id against the session id, then picks the
 * draft or the fixed layout, parses it with DTDs off and a size cap, and prepares it for the web.
 * Saving repeats the id check, requires an editable scope, applies presentation and sanitizing
 * rules, and writes the draft through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Routing;
using System.Xml;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using DevExpress.Data.Filtering;
using DevExpress.Web.ASPxSpreadsheet;
using DevExpress.XtraReports.UI;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Hosting;
using BrivoVel.Shared;

namespace Quantum.ReportDesigner
{
    public sealed class ScopedDashboardStorage : IDashboardStorage
    {
        public static string Directory { get { return GatewayModule.DirectoryForCurrentRequest(); } }
        public static Dictionary<string, object> Scope { get {
            // Parsed again on every access, so Editable and CustomerConsole always reflect the
            // file as it is at call time.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Directory, "dashboard-scope.json"))); } }
        public static string Id { get { return (string)HttpContext.Current.Items["QuantumDesignerSession"]; } }
        public static bool Editable { get { return Convert.ToBoolean(Scope["editable"]); } }
        /// <summary>
        /// A missing "customerConsole" key counts as false, whereas a missing "editable" key makes
        /// Editable throw.
        /// </summary>
        public static bool CustomerConsole { get { return Scope.ContainsKey("customerConsole") && Convert.ToBoolean(Scope["customerConsole"]); } }
        public static XDocument FixedLayout { get { using (var reader = XmlReader.Create(Path.Combine(Directory, "layout.repx"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) return XDocument.Load(reader); } }
        /// <summary>
        /// Outside the customer console any SQL passes. Inside it, the text must equal the value of
        /// some Sql element in layout.repx exactly.
        /// </summary>
        public static bool AllowedSql(string sql) { return !CustomerConsole || FixedLayout.Descendants("Sql").Any(x => x.Value == sql); }
        public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo() { return new[] { new DashboardInfo { ID = Id, Name = Convert.ToString(Scope["name"]) } }; }
        /// <summary>
        /// Any id other than the session's, including null, ends the request with 403.
        /// </summary>
        static void Demand(string id) { if (id != Id) throw new HttpException(403, "Dashboard scope required."); }
        public XDocument LoadDashboard(string id) { Demand(id);
            var draft = Path.Combine(Directory, "dashboard-draft.xml");
            // An editable scope that has a draft loads the draft. A read-only scope always loads
            // layout.repx, even when a draft exists.
            var path = Editable && File.Exists(draft) ? draft : Path.Combine(Directory, "layout.repx");
            XDocument document;
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) document = XDocument.Load(reader);
            DashboardXmlPolicy.PrepareForWeb(document);
            // Runtime queries are prepared only for read-only dashboards.
            if (!Editable) DashboardRuntimeQueries.Prepare(document);
            return document; }
        public void SaveDashboard(string id, XDocument document) { Demand(id);
            if (!Editable) throw new HttpException(403, "Read-only dashboard.");
            // In the customer console, presentation rules are checked against the fixed layout
            // before the general sanitizing.
            if (CustomerConsole) DashboardXmlPolicy.CustomerPresentation(document, FixedLayout);
            Sanitize(document);
            var bytes = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
            // The limit applies to the UTF-8 byte count, so a 5,000,001-byte document is rejected
            // before any file is touched.
            if (bytes.Length > 5000000) throw new HttpException(400, "Dashboard too large.");
            var destination = Path.Combine(Directory, "dashboard-draft.xml");
            var temporary = Path.Combine(Directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                // The draft is replaced only after the full content has been written to the
                // temporary file.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            catch (Exception error)
            {
                GatewayModule.RecordError(error);
                // Any write, replace or move failure is logged and returned as a 500 with a
                // user-facing message.
                throw new HttpException(500, "Dashboard taslak dosyası kaydedilemedi. Ekranı yeniden açıp tekrar deneyin.");
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); } }
        public static void Sanitize(XDocument document) { DashboardXmlPolicy.Sanitize(document); }
    }
}
