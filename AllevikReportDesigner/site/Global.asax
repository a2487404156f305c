<%@ Application Language="C#" %>
<%@ Import Namespace="Quantum.ReportDesigner" %>
<%@ Import Namespace="DevExpress.DashboardWeb" %>
<%@ Import Namespace="DevExpress.XtraReports.Web.Extensions" %>
<%@ Import Namespace="DevExpress.XtraReports.Web.ReportDesigner" %>
<%@ Import Namespace="DevExpress.XtraReports.Web.ReportDesigner.Services" %>
<%@ Import Namespace="DevExpress.XtraReports.Web.WebDocumentViewer" %>
<script runat="server">
    // The designer's, viewer's and dashboard's services, each scoped to the request's session (GatewayModule).
    void Application_Start(object sender, EventArgs e)
    {
        ReportStorageWebExtension.RegisterExtensionGlobal(new ScopedReportStorage());
        DefaultReportDesignerContainer.Register<ReportDesignerExceptionHandler, ScopedDesignerErrors>();
        DefaultWebDocumentViewerContainer.Register<WebDocumentViewerExceptionHandler, ScopedViewerErrors>();
        DefaultWebDocumentViewerContainer.Register<WebDocumentViewerOperationLogger, ScopedPreviewAuthorization>();
        DefaultWebDocumentViewerContainer.Register<IWebDocumentViewerAuthorizationService, ScopedPreviewAuthorization>();
        DefaultWebDocumentViewerContainer.Register<IExportingAuthorizationService, ScopedPreviewAuthorization>();
        DashboardConfigurator.Default.SetDashboardStorage(new ScopedDashboardStorage());
        DashboardConfigurator.Default.SetConnectionStringsProvider(new ScopedDashboardConnections());
    }
</script>
