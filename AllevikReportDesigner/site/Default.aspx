<%@ Page Language="C#" %>
<%@ Register Assembly="DevExpress.Stand-in" Namespace="DevExpress.XtraReports.Web" TagPrefix="dx" %>
<script runat="server">
    // The session's own report: its id is the only URL ScopedReportStorage serves.
    protected void Page_Load(object sender, EventArgs e) { Designer.OpenReport((string)Context.Items["QuantumDesignerSession"]); }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Rapor Tasarımı</title></head>
<body>
    <form id="form" runat="server">
        <dx:ASPxReportDesigner ID="Designer" ClientInstanceName="Designer" runat="server" Width="100%" Height="100%" />
    </form>
</body>
</html>
