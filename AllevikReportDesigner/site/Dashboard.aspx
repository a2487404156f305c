<%@ Page Language="C#" %>
<%@ Import Namespace="Quantum.ReportDesigner" %>
<%@ Register Assembly="DevExpress.Stand-in" Namespace="DevExpress.DashboardWeb" TagPrefix="dx" %>
<script runat="server">
    // The session's one dashboard; only an editable scope (dashboard-scope.json) opens it in the designer.
    protected void Page_Init(object sender, EventArgs e) { Dashboard.InitialDashboardId = ScopedDashboardStorage.Id; Dashboard.WorkingMode = ScopedDashboardStorage.Editable ? WorkingMode.Designer : WorkingMode.ViewerOnly; }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Gösterge Paneli</title></head>
<body>
    <form id="form" runat="server">
        <dx:ASPxDashboard ID="Dashboard" ClientInstanceName="Dashboard" runat="server" UseDashboardConfigurator="true" Width="100%" Height="100%" />
    </form>
</body>
</html>
