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

    // The finance status layout the server hands the report runtime: each control of a band keeps a name of its own.
    [Fact]
    public void The_finance_status_layout_names_every_control_of_a_band_apart()
    {
        var layout = System.Xml.Linq.XDocument.Parse(Encoding.UTF8.GetString(FinanceStatusReportTemplate.Bytes()));
        var header = layout.Descendants().Single(e => (string?)e.Attribute("Name") == "Title" && (string?)e.Attribute("ControlType") == "ReportHeaderBand");
        Assert.Equal(["Item1", "Item2", "Item3"], header.Element("Controls")!.Elements().Select(e => e.Name.LocalName));
        Assert.All(layout.Descendants("Controls"), c => Assert.Equal(c.Elements().Count(), c.Elements().Select(e => e.Name).Distinct().Count()));
    }
}
