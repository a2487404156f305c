using System.Text;
using BrivoVel.Server;
using Xunit;

namespace BrivoVel.Tests;

// The rule the report chain applies to every layout it saves, imports or opens in the designer.
public sealed class ReportLayoutTests
{
    static byte[] Layout(string controlType) => Encoding.UTF8.GetBytes($"<XtraReportsLayoutSerializer><Item1 ControlType=\"{controlType}\" Name=\"label1\" /></XtraReportsLayoutSerializer>");

    [Fact]
    public void A_layout_keeps_report_controls_only_and_names_their_assembly()
    {
        Assert.Contains("ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\"", Encoding.UTF8.GetString(ReportLayoutService.ValidateLayout(Layout("XRLabel, DevExpress.XtraReports.v19.2"))));
        var error = Assert.Throws<ArgumentException>(() => ReportLayoutService.ValidateLayout(Layout("Erp.Reports.CustomerBalanceLabel, ErpReports")));
        Assert.Equal("Bu tasarım özel ERP bileşenleri içeriyor. Web yerleşim düzenleyicisine aktarılamıyor.", error.Message);
    }
}
