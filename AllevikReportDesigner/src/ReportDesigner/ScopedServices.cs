/*
 * Supplies the per-session services that the DevExpress report designer and document viewer call
 * back into. These are a single SQL connection for the data source wizard, error handlers that
 * record each exception before returning the stock message, an ownership check for viewer reports,
 * documents and exports, and layout storage for the session's report. All of them get the current
 * session directory and session id through GatewayModule and HttpContext items, so they only work
 * inside an HTTP request. Viewer objects are tied to a session in a static in-memory table: report
 * ids are claimed when opened or loaded, documents take the owner of their report when a build
 * starts, and exports take the owner of their document. Layouts are read from draft.repx or
 * layout.repx in the session directory and saved back to draft.repx, with preview data chosen from
 * scope.json, report-data.json or snapshot.json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.ObjectBinding;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;
using DevExpress.XtraReports.Web.Extensions;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using DevExpress.XtraReports.Web.ReportDesigner.Services;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Xml;
using DevExpress.Utils;
using Quantum.OutgoingUblPort;
using static Quantum.OutgoingUblPort.MatbuPort;
using Quantum.ReportRuntime;

namespace Quantum.ReportDesigner
{
    /// <summary>
    /// The description map has a single entry, and the connection details come from an encrypted
    /// file in the dashboard storage directory, decrypted each time parameters are requested.
    /// </summary>
    public sealed class ScopedDashboardConnections : DevExpress.DataAccess.Web.IDataSourceWizardConnectionStringsProvider
    {
        public Dictionary<string, string> GetConnectionDescriptions() =>
            new Dictionary<string, string> { { "QuantumCompany", "Aktif ERP Şirketi" } };

        public DataConnectionParametersBase GetDataConnectionParameters(string name)
        {
            // Any name other than the one listed by GetConnectionDescriptions is rejected with
            // HTTP 403, so the wizard can only open the company connection.
            if (name != "QuantumCompany")
                throw new HttpException(403, "Dashboard connection scope required.");
            // The file is DPAPI-protected with the UTF-8 bytes of the storage Id as extra entropy,
            // so it only decrypts for the same Id and the same scope (local machine or current
            // user) that was used to write it; an Unprotect failure throws before the try block,
            // so there is no buffer to clear then.
            string reference = Path.Combine(ScopedDashboardStorage.Directory, "dashboard-connection.bin");
            byte[] entropy = Encoding.UTF8.GetBytes(ScopedDashboardStorage.Id);
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(reference), entropy,
                GatewayModule.MachineProtectionForCurrentRequest ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            // The decrypted bytes include the password, so the finally block zeroes the buffer
            // whether building the parameters succeeds or throws.
            try
            {
                // DbConnectionStringBuilder matches keys case-insensitively; a key missing from
                // the string leaves its out value null, which Convert.ToString turns into an empty
                // string.
                var builder = new System.Data.Common.DbConnectionStringBuilder {
                    ConnectionString = Encoding.UTF8.GetString(raw) };
                builder.TryGetValue("Data Source", out object server);
                builder.TryGetValue("Initial Catalog", out object database);
                builder.TryGetValue("User ID", out object user);
                builder.TryGetValue("Password", out object password);
                builder.TryGetValue("Integrated Security", out object integrated);
                builder.TryGetValue("Encrypt", out object encrypt);
                // Both spellings of the trust setting are accepted, and the unspaced one wins when
                // both are present.
                if (!builder.TryGetValue("TrustServerCertificate", out object trust))
                    builder.TryGetValue("Trust Server Certificate", out trust);
                // Windows authentication is chosen when Integrated Security is SSPI in any case or
                // a boolean true: "SSPI" short-circuits before Convert.ToBoolean, "false" gives a
                // SQL Server login, and other text such as "yes" makes Convert.ToBoolean throw a
                // FormatException.
                var parameters = new MsSqlConnectionParameters(
                    Convert.ToString(server), Convert.ToString(database), Convert.ToString(user), Convert.ToString(password),
                    integrated != null && (Convert.ToString(integrated).Trim().Equals("SSPI", StringComparison.OrdinalIgnoreCase) || Convert.ToBoolean(integrated)) ? MsSqlAuthorizationType.Windows : MsSqlAuthorizationType.SqlServer);
                // Encrypt is only set when present, otherwise the parameter keeps its default.
                // Strict is refused outright, False and Optional map to no encryption, and every
                // other value, for example True, Mandatory or Yes, maps to encryption.
                if (encrypt != null)
                {
                    string mode = Convert.ToString(encrypt);
                    if (mode.Equals("Strict", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Strict SQL encryption is not supported by this dashboard runtime.");
                    parameters.Encrypt = mode.Equals("False", StringComparison.OrdinalIgnoreCase) || mode.Equals("Optional", StringComparison.OrdinalIgnoreCase)
                        ? DefaultBoolean.False : DefaultBoolean.True;
                }
                // Unlike Encrypt, the trust value must parse as a boolean; any other text throws.
                if (trust != null) parameters.TrustServerCertificate = Convert.ToBoolean(trust) ? DefaultBoolean.True : DefaultBoolean.False;
                return parameters;
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
    }

    /// <summary>
    /// Each viewer exception is passed to GatewayModule.RecordError first, and the stock DevExpress
    /// message is then returned unchanged.
    /// </summary>
    public sealed class ScopedViewerErrors : WebDocumentViewerExceptionHandler
    {
        public override string GetExceptionMessage(Exception error)
        {
            GatewayModule.RecordError(error);
            return base.GetExceptionMessage(error);
        }

        public override string GetDocumentCreationExceptionMessage(DocumentCreationException error)
        {
            GatewayModule.RecordError(error);
            return base.GetDocumentCreationExceptionMessage(error);
        }
    }

    /// <summary>
    /// The designer follows the same record-then-defer pattern for unknown, fault and general
    /// exceptions.
    /// </summary>
    public sealed class ScopedDesignerErrors : ReportDesignerExceptionHandler
    {
        public override string GetUnknownExceptionMessage(Exception error)
        {
            GatewayModule.RecordError(error);
            return base.GetUnknownExceptionMessage(error);
        }

        public override string GetFaultExceptionMessage(FaultException error)
        {
            GatewayModule.RecordError(error);
            return base.GetFaultExceptionMessage(error);
        }

        public override string GetExceptionMessage(Exception error)
        {
            GatewayModule.RecordError(error);
            return base.GetExceptionMessage(error);
        }
    }

    /// <summary>
    /// Ownership is keyed by kind and id, e.g. "report:abc", so the same id is owned separately as
    /// a report, a document and an export. An entry lasts two hours from its first claim, and later
    /// claims and checks never extend it, so after expiry the id is refused even for its original
    /// session.
    /// </summary>
    public sealed class ScopedPreviewAuthorization : WebDocumentViewerOperationLogger,
        IWebDocumentViewerAuthorizationService, IExportingAuthorizationService
    {
        /// <summary>
        /// Owner fields are set once when the entry is created and only read afterwards, while the
        /// dictionary itself is shared across request threads.
        /// </summary>
        sealed class Owner { public string Session; public DateTime Expires; }
        static readonly ConcurrentDictionary<string, Owner> owners = new ConcurrentDictionary<string, Owner>();

        /// <summary>
        /// DirectoryForCurrentRequest is called first and its return value discarded; the session
        /// comes back null when the request has no session item, and callers then refuse or throw.
        /// </summary>
        static string Current()
        {
            GatewayModule.DirectoryForCurrentRequest();
            return (string)HttpContext.Current.Items["QuantumDesignerSession"];
        }

        static string Key(string type, string id) => type + ":" + id;

        /// <summary>
        /// First claim wins: GetOrAdd stores the caller's session only if the key is new. A second
        /// session claiming the same id, or anyone claiming after expiry, gets
        /// UnauthorizedAccessException, while repeat claims by the owner within two hours pass
        /// silently.
        /// </summary>
        static void Claim(string type, string id, string session)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(session))
                throw new UnauthorizedAccessException();
            var owner = owners.GetOrAdd(Key(type, id), _ => new Owner {
                Session = session, Expires = DateTime.UtcNow.AddHours(2) });
            if (owner.Session != session || owner.Expires <= DateTime.UtcNow)
                throw new UnauthorizedAccessException();
            // Cleanup runs only once the table holds more than 10,000 entries and removes only
            // expired ones, so with many live entries the count stays above the threshold and the
            // sweep repeats on each later claim.
            if (owners.Count > 10000)
            {
                foreach (var pair in owners)
                    if (pair.Value.Expires <= DateTime.UtcNow) owners.TryRemove(pair.Key, out _);
            }
        }

        /// <summary>
        /// A report id equal to the session id, either verbatim or as a GUID whose N form matches,
        /// is the session's own report and is claimed on the spot. For example,
        /// "12345678-90AB-CDEF-1234-567890ABCDEF" matches session
        /// "1234567890abcdef1234567890abcdef" because ToString("N") drops dashes and lowercases.
        /// Every other id must already be owned by the current session and not expired.
        /// </summary>
        static bool Allowed(string type, string id)
        {
            string session = Current();
            Guid parsed;
            bool ownerToken = type == "report" && (id == session || Guid.TryParse(id, out parsed) &&
                parsed.ToString("N") == session);
            if (ownerToken)
            {
                Claim(type, id, session);
                return true;
            }
            return !string.IsNullOrEmpty(id) && owners.TryGetValue(Key(type, id), out Owner owner) &&
                owner.Session == Current() && owner.Expires > DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the owning session so that a derived object can be claimed for that same
        /// session; unknown or expired keys throw instead of returning null.
        /// </summary>
        static string OwnerOf(string type, string id)
        {
            if (!owners.TryGetValue(Key(type, id), out Owner owner) || owner.Expires <= DateTime.UtcNow)
                throw new UnauthorizedAccessException();
            return owner.Session;
        }

        /// <summary>
        /// Claims the report and, when the viewer supplies one, its document for the current
        /// session, so opening fails if either is already owned by another session.
        /// </summary>
        void Opening(string reportId, string documentId)
        {
            string session = Current();
            Claim("report", reportId, session);
            if (!string.IsNullOrEmpty(documentId)) Claim("document", documentId, session);
        }

        /// <summary>
        /// Every opening and loading path also binds preview data, so the report has this session's
        /// data before it is shown.
        /// </summary>
        public override void ReportOpening(string id, string documentId, XtraReport report)
        {
            Opening(id, documentId);
            ScopedReportStorage.BindPreview(report);
        }

        public override void ReportOpening(string id, string url, string documentId, XtraReport report)
        {
            Opening(id, documentId);
            ScopedReportStorage.BindPreview(report);
        }
        public override void ReportOpening(string id, string url, string documentId, XtraReport report,
            CachedReportSourceWeb cached)
        {
            Opening(id, documentId);
            ScopedReportStorage.BindPreview(report);
        }
        public override void ReportLoadedFromLayout(string id, XtraReport report)
        {
            Claim("report", id, Current());
            ScopedReportStorage.BindPreview(report);
        }
        public override void ReportLoadedFromLayout(string id, XtraReport report,
                                                    out CachedReportSourceWeb cached)
        {
            Claim("report", id, Current());
            ScopedReportStorage.BindPreview(report);
            base.ReportLoadedFromLayout(id, report, out cached);
        }
        /// <summary>
        /// Building requires existing ownership or the session-id token, and rebinding here sets
        /// the data on the instance that is actually built.
        /// </summary>
        public override Action BuildStarting(string id, XtraReport report,
                                             ReportBuildProperties properties)
        {
            if (!Allowed("report", id)) throw new UnauthorizedAccessException();
            ScopedReportStorage.BindPreview(report);
            return base.BuildStarting(id, report, properties);
        }
        /// <summary>
        /// The document created by a build is claimed for the report's owner rather than the
        /// current request's session; a report that was never claimed, or has expired, makes
        /// OwnerOf throw.
        /// </summary>
        public override void BuildStarted(string reportId, string documentId,
                                          ReportBuildProperties properties)
        { Claim("document", documentId, OwnerOf("report", reportId)); }
        public override void BuildStarted(string reportId, string url, string documentId,
                                          ReportBuildProperties properties)
        { Claim("document", documentId, OwnerOf("report", reportId)); }

        /// <summary>
        /// Export needs the document to be owned by the current session, and the export id is
        /// claimed up front so CanReadExportedDocument can find it later.
        /// </summary>
        public override ExportedDocument ExportDocumentStarting(string documentId, string exportId,
            string format, DevExpress.XtraPrinting.ExportOptions options,
            DevExpress.XtraPrinting.PrintingSystemBase printing, Func<ExportedDocument> export)
        {
            if (!Allowed("document", documentId)) throw new UnauthorizedAccessException();
            if (!string.IsNullOrEmpty(exportId)) Claim("export", exportId, Current());
            return base.ExportDocumentStarting(documentId, exportId, format, options, printing, export);
        }

        /// <summary>
        /// Claims the export for the document's owner; if ExportDocumentStarting already claimed it
        /// for that same session, this does nothing.
        /// </summary>
        public override void CustomizeExportDocumentOnFinish(string documentId, string exportId, ExportedDocument document)
        {
            if (!string.IsNullOrEmpty(exportId)) Claim("export", exportId, OwnerOf("document", documentId));
            base.CustomizeExportDocumentOnFinish(documentId, exportId, document);
        }

        /// <summary>
        /// Creation only needs a session; reading and releasing reports, documents and exported
        /// documents all go through the ownership table.
        /// </summary>
        public bool CanCreateDocument() => !string.IsNullOrEmpty(Current());
        public bool CanCreateReport() => !string.IsNullOrEmpty(Current());
        public bool CanReadDocument(string id) => Allowed("document", id);
        public bool CanReadReport(string id) => Allowed("report", id);
        public bool CanReleaseDocument(string id) => Allowed("document", id);
        public bool CanReleaseReport(string id) => Allowed("report", id);
        public bool CanReadExportedDocument(string id) => Allowed("export", id);
    }

    /// <summary>
    /// All files live in the per-request session directory, and the only storage URL the designer
    /// may use is the session id itself.
    /// </summary>
    public sealed class ScopedReportStorage : ReportStorageWebExtension
    {
        /// <summary>
        /// Guards CurrentData, which sets the shared SnapshotContext.Current before building;
        /// GetData takes the same lock around design report creation, and the nested lock inside
        /// CurrentData is allowed because Monitor locks are reentrant.
        /// </summary>
        static readonly object SnapshotGate = new object();
        static string SessionId
        {
            get { GatewayModule.DirectoryForCurrentRequest();
                return (string)HttpContext.Current.Items["QuantumDesignerSession"]; }
        }

        /// <summary>
        /// Reads scope.json again on every access, so a missing or malformed file throws in each
        /// caller; only a kind value of exactly "layout" counts.
        /// </summary>
        public static bool LayoutOnly
        {
            get
            {
                var scope = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(), "scope.json")));
                return scope.ContainsKey("kind") && Convert.ToString(scope["kind"]) == "layout";
            }
        }

        /// <summary>
        /// Report data is only used in layout-only scope; a report-data.json next to any other
        /// scope is ignored.
        /// </summary>
        public static bool HasReportData
        {
            get
            {
                return LayoutOnly && File.Exists(Path.Combine(GatewayModule.DirectoryForCurrentRequest(), "report-data.json"));
            }
        }

        static Snapshot ReportData()
        {
            return JsonConvert.DeserializeObject<Snapshot>(
                File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(), "report-data.json")));
        }

        /// <summary>
        /// Compares as GUIDs rather than strings, so format and case do not matter:
        /// "12345678-90ab-cdef-1234-567890abcdef" is valid for session
        /// "1234567890ABCDEF1234567890ABCDEF". Non-GUID text on either side is invalid.
        /// </summary>
        public override bool IsValidUrl(string url)
        {
            Guid requested, session;
            return Guid.TryParse(url, out requested) && Guid.TryParse(SessionId, out session) && requested == session;
        }
        public override bool CanSetData(string url) => IsValidUrl(url);
        public override Dictionary<string, string> GetUrls() =>
            new Dictionary<string, string> { { SessionId, "E-Belge Matbu Tasarımı" } };

        /// <summary>
        /// When snapshot.json exists, the snapshot becomes the shared context and MatbuPort builds
        /// the document from it. Otherwise a placeholder document with today's dates and one line
        /// of quantity 1 is returned, so the designer still has fields to show.
        /// </summary>
        public static MatbuBelge CurrentData()
        {
            lock (SnapshotGate)
            {
                string dir = GatewayModule.DirectoryForCurrentRequest();
                string snapshot = Path.Combine(dir, "snapshot.json");
                if (File.Exists(snapshot))
                {
                    SnapshotContext.Current = JsonConvert.DeserializeObject<SnapshotData>(File.ReadAllText(snapshot));
                    return new MatbuPort().Build();
                }
                return new MatbuBelge {
                    No = "TASARIM ONIZLEME", Tarih = DateTime.Today, Vade = DateTime.Today,
                    IrsaliTarih = DateTime.Today, CariAdi = "Ornek Alan",
                    BelgeDetaylari = new List<BelgeDetay> { new BelgeDetay { MalzemeAd = "Tasarim onizleme kalemi", Miktar = 1 } } };
            }
        }

        /// <summary>
        /// Picks preview data in priority order. Layout-only scope with report data renders from
        /// that snapshot, layout-only scope without it clears all data, and any other scope gets a
        /// one-element array of the current document with BelgeDetaylari as the detail member; a
        /// null report is ignored.
        /// </summary>
        public static void BindPreview(XtraReport report)
        {
            if (report == null) return;
            if (HasReportData) ReportSnapshotRenderer.BindDesigner(report, ReportData());
            else if (LayoutOnly) { report.DataSource = null; report.DataMember = ""; }
            else
            {
                report.DataSource = new[] { CurrentData() };
                report.DataMember = "BelgeDetaylari";
            }
        }

        /// <summary>
        /// draft.repx, written by SetData, takes precedence over layout.repx, so a saved draft is
        /// what reopens.
        /// </summary>
        public override byte[] GetData(string url)
        {
            if (!IsValidUrl(url)) throw new HttpException(403, "Report scope required.");
            string dir = GatewayModule.DirectoryForCurrentRequest();
            string layout = Path.Combine(dir, File.Exists(Path.Combine(dir, "draft.repx")) ? "draft.repx" : "layout.repx");
            byte[] saved = File.ReadAllBytes(layout);
            // Layout-only reports are loaded and saved again, so the returned layout carries
            // either the snapshot binding or no data source at all.
            if (LayoutOnly)
            {
                using (var report = new XtraReport())
                using (var input = new MemoryStream(saved))
                using (var output = new MemoryStream())
                {
                    report.LoadLayoutFromXml(input, false);
                    if (HasReportData) ReportSnapshotRenderer.BindDesigner(report, ReportData());
                    else { report.DataSource = null; report.DataMember = ""; }
                    report.SaveLayoutToXml(output);
                    return output.ToArray();
                }
            }
            // Other scopes build a design report from the saved layout and the current data, then
            // swap in an object data source bound to the MatbuBelge type, so the designer gets the
            // document's field list.
            lock (SnapshotGate)
            using (XtraReport working = MatbuRenderer.CreateReportForDesign(saved, CurrentData()))
            using (var output = new MemoryStream())
            {
                working.DataSource = new DevExpress.DataAccess.ObjectBinding.ObjectDataSource
                { Name = "Fatura", DataSource = typeof(MatbuBelge) };
                working.SaveLayoutToXml(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Errors of any kind, including the 403, are recorded and then rethrown.
        /// </summary>
        public override void SetData(XtraReport report, string url)
        {
            try
            {
                if (!IsValidUrl(url)) throw new HttpException(403, "Report scope required.");
                string dir = GatewayModule.DirectoryForCurrentRequest();
                // Data sources are cleared on the report and on every pivot grid before
                // serializing, so no data binding state is written with the layout.
                report.DataSource = null;
                foreach (var pivot in report.AllControls<DevExpress.XtraReports.UI.XRPivotGrid>())
                    pivot.DataSource = null;
                using (var stream = new MemoryStream())
                {
                    report.SaveLayoutToXml(stream);
                    // Store the visual layout only; embedded storage objects
                    // and scripts are dropped before saving.
                    var document = new XmlDocument { XmlResolver = null };
                    stream.Position = 0;
                    // The layout just written is parsed again with DTDs prohibited, no external
                    // resolution and a 5,000,000-character cap, so a larger layout fails to load
                    // and the save throws.
                    using (var reader = XmlReader.Create(stream, new XmlReaderSettings {
                        XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit,
                        MaxCharactersInDocument = 5000000 }))
                    {
                        document.Load(reader);
                    }
                    foreach (XmlNode node in document.SelectNodes(
                        "//*[local-name()='ObjectStorage' or local-name()='ComponentStorage']"))
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                    foreach (XmlNode node in document.SelectNodes("//*"))
                    {
                        // Attributes are walked from the end, so RemoveAt cannot shift an
                        // unvisited attribute into the current index; any name starting with
                        // Scripts, in any case, is removed.
                        for (int index = node.Attributes.Count - 1; index >= 0; index--)
                        {
                            if (node.Attributes[index].Name.StartsWith("Scripts",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                node.Attributes.RemoveAt(index);
                            }
                        }
                    }
                    // The root DataSource attribute is dropped too, matching the data source
                    // cleared before serializing.
                    document.DocumentElement.RemoveAttribute("DataSource");
                    string output = Path.Combine(dir, "draft.repx");
                    // Saving to a uniquely named temporary file and then replacing or moving it
                    // means draft.repx is swapped whole rather than left half written if the save
                    // fails.
                    string temporary = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
                    document.Save(temporary);
                    if (File.Exists(output)) File.Replace(temporary, output, null);
                    else File.Move(temporary, output);
                }
            }
            catch (Exception error) { GatewayModule.RecordError(error); throw; }
        }
        /// <summary>
        /// The default URL is ignored: new reports are always saved to the session's own draft and
        /// returned under the session id.
        /// </summary>
        public override string SetNewData(XtraReport report, string defaultUrl)
        { SetData(report, SessionId); return SessionId; }
    }
}
