// Stand-in for DevExpress.XtraReports.Web.WebDocumentViewer (not served by any registry): the viewer hooks AllevikReportDesigner overrides.
using System;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web.WebDocumentViewer
{
    public class DocumentCreationException : Exception { public DocumentCreationException(string message, Exception inner) : base(message, inner) { } }
    public class ReportBuildProperties { }
    public class ExportedDocument { }

    /// <summary>Messages shown to the viewer's client: the error's own message.</summary>
    public class WebDocumentViewerExceptionHandler
    {
        public virtual string GetExceptionMessage(Exception error) { return error.Message; }
        public virtual string GetDocumentCreationExceptionMessage(DocumentCreationException error) { return error.Message; }
    }

    /// <summary>The hooks do nothing by default; an export runs as given.</summary>
    public class WebDocumentViewerOperationLogger
    {
        public virtual void ReportOpening(string reportId, string documentId, XtraReport report) { }
        public virtual void ReportOpening(string reportId, string url, string documentId, XtraReport report) { }
        public virtual void ReportOpening(string reportId, string url, string documentId, XtraReport report, CachedReportSourceWeb cachedReportSource) { }
        public virtual void ReportLoadedFromLayout(string reportId, XtraReport report) { }
        public virtual void ReportLoadedFromLayout(string reportId, XtraReport report, out CachedReportSourceWeb cachedReportSource) { cachedReportSource = new CachedReportSourceWeb(report); }
        public virtual Action BuildStarting(string reportId, XtraReport report, ReportBuildProperties buildProperties) { return null; }
        public virtual void BuildStarted(string reportId, string documentId, ReportBuildProperties buildProperties) { }
        public virtual void BuildStarted(string reportId, string url, string documentId, ReportBuildProperties buildProperties) { }
        public virtual ExportedDocument ExportDocumentStarting(string documentId, string asyncExportOperationId, string format, ExportOptions options, PrintingSystemBase printingSystem, Func<ExportedDocument> doExportSynchronously) { return doExportSynchronously(); }
        public virtual void CustomizeExportDocumentOnFinish(string documentId, string exportOperationId, ExportedDocument exportedDocument) { }
    }

    public interface IWebDocumentViewerAuthorizationService
    {
        bool CanCreateDocument();
        bool CanCreateReport();
        bool CanReadDocument(string documentId);
        bool CanReadReport(string reportId);
        bool CanReleaseDocument(string documentId);
        bool CanReleaseReport(string reportId);
    }
    /// <summary>Which class serves each document viewer service (the stand-in has no viewer that asks for them).</summary>
    public static class DefaultWebDocumentViewerContainer
    {
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Type> services = new System.Collections.Concurrent.ConcurrentDictionary<Type, Type>();
        public static void Register<TService, TImplementation>() where TImplementation : TService { services[typeof(TService)] = typeof(TImplementation); }
    }

    public interface IExportingAuthorizationService { bool CanReadExportedDocument(string exportDocumentId); }
}
