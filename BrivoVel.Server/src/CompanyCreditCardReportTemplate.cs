/*
 * Serializes a fixed DevExpress report layout (a Letter page with empty detail, top-margin and
 * bottom-margin bands and no controls) into UTF-8 bytes.
 */
namespace BrivoVel.Server;

/// <summary>
/// Embedded Blank template bytes.
/// </summary>
internal static class CompanyCreditCardReportTemplate
{
    /// <summary>
    /// Each call encodes the constant again, so callers get their own array.
    /// </summary>
    internal static byte[] Bytes()
    {
        // With Dpi 100, sizes are in hundredths of an inch, so PageWidth 850 by PageHeight 1100
        // gives an 8.5 by 11 inch Letter page.
        const string xml = "<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"XtraReportBosSerbestRapor\" Dpi=\"100\" PageWidth=\"850\" PageHeight=\"1100\" PaperKind=\"Letter\" Margins=\"100, 100, 100, 70\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"21.875\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"69.79166\"/></Bands>\r\n</XtraReportsLayoutSerializer>";
        // GetBytes writes no byte-order mark, so the array starts directly with the XML.
        return System.Text.Encoding.UTF8.GetBytes(xml);
    }
}
