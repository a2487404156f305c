/*
 * Holds the print layout for a service maintenance form and the list of data columns that feed it.
 * The static constructor fills Columns once, with twelve text fields followed by four decimal
 * fields. Bytes returns the report layout as XML whose label expressions name those same fields in
 * square brackets, so a field renamed in one place must be renamed in the other. ReportClass
 * repeats the Name attribute written on the layout's root element. The two records describe a
 * field or column by a data name, a caption and a kind string.
 */
using System.Collections.Generic;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    /// <summary>
    /// Describes one form field by data name, caption, kind string, a lookup string and a set of
    /// option strings. Options is an array held by reference, so record equality compares it by
    /// reference, and changing its elements changes the record.
    /// </summary>
    internal sealed record ServiceMaintenanceField(string Field, string Title, string Kind, string Lookup, string[] Options);

    /// <summary>
    /// Describes one display column by data name, caption and kind; Visible is true unless the
    /// caller passes false.
    /// </summary>
    internal sealed record ServiceMaintenanceColumn(string Field, string Title, string Kind, bool Visible = true);

    /// <summary>
    /// Every member is static, so all callers share the same Columns array and the same layout
    /// text.
    /// </summary>
    internal static class ServiceMaintenancePrintTemplate
    {
        /// <summary>
        /// Must equal the Name attribute on the root element of the layout in Bytes; change both
        /// together.
        /// </summary>
        internal const string ReportClass = "XtraReportServiceMaintenanceWeb";

        /// <summary>
        /// The readonly modifier fixes only the reference: the array elements can still be replaced
        /// by any code in the assembly, and that change would be seen by every caller.
        /// </summary>
        internal static readonly ReportDataColumn[] Columns;

        /// <summary>
        /// Runs once, before Columns is first read or Bytes is first called; reading the constant
        /// ReportClass alone does not trigger it.
        /// </summary>
        static ServiceMaintenancePrintTemplate()
        {
            var columns = new List<ReportDataColumn>();

            // Splitting on single spaces yields twelve names in this order, each of kind "string";
            // a doubled space would add an empty name, so keep exactly one space between entries.
            foreach (var n in "Title NumberDate Customer Device Status Subject HeaderDetails Notes Technician Code Name Unit".Split(' '))
                columns.Add(new ReportDataColumn(n, "string"));

            // These four get the kind "decimal". The layout prints Quantity, Price and Amount with
            // {0:N2} and wraps Total in a caption with the same format, so 1234.5 shows two
            // fraction digits plus the current culture's group separator.
            foreach (var n in "Quantity Price Amount Total".Split(' '))
                columns.Add(new ReportDataColumn(n, "decimal"));

            // The array keeps insertion order: all text fields first, then the decimal ones.
            Columns = columns.ToArray();
        }

        /// <summary>
        /// A4 at Dpi 100 with PageWidth 827 and side margins of 55 leaves 827 - 55 - 55 = 717 units
        /// of printable width. That is why the full-width labels are 717 wide, and why Amount (595
        /// + 122) and Total (350 + 367) both end at 717. Each page-header caption shares its x
        /// position and width with the detail label below it, for example Name at 106 with width
        /// 225, so the two must move together. Rows come from the data member Form. Each call
        /// returns a new UTF-8 array.
        /// </summary>
        internal static byte[] Bytes() => System.Text.Encoding.UTF8.GetBytes(
            @"<XtraReportsLayoutSerializer SerializerVersion=""24.1.6.0"" Ref=""1"" ControlType=""DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"" Name=""XtraReportServiceMaintenanceWeb"" Dpi=""100"" PageWidth=""827"" PageHeight=""1169"" PaperKind=""A4"" Margins=""55,55,45,45"" Version=""24.1"" DataMember=""Form"" Font=""Arial, 9pt"">" + "\r\n" +
            @" <Bands>" + "\r\n" +
            @"  <Item1 Ref=""2"" ControlType=""DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1"" Name=""TopMargin"" HeightF=""45"" />" + "\r\n" +
            @"  <Item2 Ref=""3"" ControlType=""DevExpress.XtraReports.UI.ReportHeaderBand, DevExpress.XtraReports.v24.1"" Name=""Header"" HeightF=""257""><Controls>" + "\r\n" +
            @"   <Item1 Ref=""4"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Title"" Font=""Arial, 19pt, style=Bold"" ForeColor=""255, 27, 58, 82"" LocationFloat=""0,0"" SizeF=""717,35""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Title]"" /></ExpressionBindings></Item1>" + "\r\n" +
            @"   <Item2 Ref=""5"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""NumberDate"" Font=""Arial, 10pt, style=Bold"" LocationFloat=""0,43"" SizeF=""717,25""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[NumberDate]"" /></ExpressionBindings></Item2>" + "\r\n" +
            @"   <Item3 Ref=""6"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderDetails"" LocationFloat=""0,78"" SizeF=""717,165"" Multiline=""true"" CanGrow=""true""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[HeaderDetails]"" /></ExpressionBindings></Item3>" + "\r\n" +
            @"  </Controls></Item2>" + "\r\n" +
            @"  <Item3 Ref=""10"" ControlType=""DevExpress.XtraReports.UI.PageHeaderBand, DevExpress.XtraReports.v24.1"" Name=""ColumnHeader"" HeightF=""29""><Controls>" + "\r\n" +
            @"   <Item1 Ref=""41"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderCode"" Text=""KOD"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""0,0"" SizeF=""100,27"" />" + "\r\n" +
            @"   <Item2 Ref=""42"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderName"" Text=""MALZEME / HİZMET"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""106,0"" SizeF=""225,27"" />" + "\r\n" +
            @"   <Item3 Ref=""43"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderQuantity"" Text=""MİKTAR"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""335,0"" SizeF=""75,27"" />" + "\r\n" +
            @"   <Item4 Ref=""44"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderUnit"" Text=""BRM"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""416,0"" SizeF=""60,27"" />" + "\r\n" +
            @"   <Item5 Ref=""45"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderPrice"" Text=""BİRİM FİYAT"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""480,0"" SizeF=""110,27"" />" + "\r\n" +
            @"   <Item6 Ref=""46"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""HeaderAmount"" Text=""TUTAR (TL)"" Font=""Arial, 8pt, style=Bold"" BackColor=""255,234,240,246"" Borders=""Bottom"" LocationFloat=""595,0"" SizeF=""122,27"" />" + "\r\n" +
            @"  </Controls></Item3>" + "\r\n" +
            @"  <Item4 Ref=""12"" ControlType=""DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1"" Name=""Detail"" HeightF=""31""><Controls>" + "\r\n" +
            @"   <Item1 Ref=""13"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Code"" LocationFloat=""0,0"" SizeF=""100,30"" CanGrow=""true""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Code]"" /></ExpressionBindings></Item1>" + "\r\n" +
            @"   <Item2 Ref=""14"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Name"" LocationFloat=""106,0"" SizeF=""225,30"" Multiline=""true"" CanGrow=""true""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Name]"" /></ExpressionBindings></Item2>" + "\r\n" +
            @"   <Item3 Ref=""15"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Quantity"" LocationFloat=""335,0"" SizeF=""75,30"" TextAlignment=""TopRight"" TextFormatString=""{0:N2}""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Quantity]"" /></ExpressionBindings></Item3>" + "\r\n" +
            @"   <Item4 Ref=""16"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Unit"" LocationFloat=""416,0"" SizeF=""60,30""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Unit]"" /></ExpressionBindings></Item4>" + "\r\n" +
            @"   <Item5 Ref=""17"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Price"" LocationFloat=""480,0"" SizeF=""110,30"" TextAlignment=""TopRight"" TextFormatString=""{0:N2}""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Price]"" /></ExpressionBindings></Item5>" + "\r\n" +
            @"   <Item6 Ref=""18"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Amount"" LocationFloat=""595,0"" SizeF=""122,30"" TextAlignment=""TopRight"" TextFormatString=""{0:N2}""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Amount]"" /></ExpressionBindings></Item6>" + "\r\n" +
            @"  </Controls></Item4>" + "\r\n" +
            @"  <Item5 Ref=""19"" ControlType=""DevExpress.XtraReports.UI.ReportFooterBand, DevExpress.XtraReports.v24.1"" Name=""Footer"" HeightF=""140""><Controls>" + "\r\n" +
            @"   <Item1 Ref=""20"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Total"" Font=""Arial, 11pt, style=Bold"" LocationFloat=""350,10"" SizeF=""367,30"" TextAlignment=""TopRight""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""Concat('Toplam: ', FormatString('{0:N2}', [Total]), ' TL')"" /></ExpressionBindings></Item1>" + "\r\n" +
            @"   <Item2 Ref=""21"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Technician"" LocationFloat=""0,48"" SizeF=""717,25""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Technician]"" /></ExpressionBindings></Item2>" + "\r\n" +
            @"   <Item3 Ref=""22"" ControlType=""DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"" Name=""Notes"" LocationFloat=""0,82"" SizeF=""717,55"" Multiline=""true"" CanGrow=""true""><ExpressionBindings><Item1 EventName=""BeforePrint"" PropertyName=""Text"" Expression=""[Notes]"" /></ExpressionBindings></Item3>" + "\r\n" +
            @"  </Controls></Item5>" + "\r\n" +
            @"  <Item6 Ref=""23"" ControlType=""DevExpress.XtraReports.UI.PageFooterBand, DevExpress.XtraReports.v24.1"" Name=""PageFooter"" HeightF=""25""><Controls><Item1 Ref=""24"" ControlType=""DevExpress.XtraReports.UI.XRPageInfo, DevExpress.XtraReports.v24.1"" Name=""PageNumber"" LocationFloat=""600,0"" SizeF=""117,20"" TextAlignment=""TopRight"" TextFormatString=""Sayfa {0} / {1}"" PageInfo=""NumberOfTotal"" /></Controls></Item6>" + "\r\n" +
            @"  <Item7 Ref=""25"" ControlType=""DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1"" Name=""BottomMargin"" HeightF=""45"" />" + "\r\n" +
            @" </Bands>" + "\r\n" +
            @"</XtraReportsLayoutSerializer>");
    }
}
