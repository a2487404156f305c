/*
 * Builds a serialized XtraReports layout as XML for a landscape A4 balance sheet, with asset
 * columns on the left and liability columns on the right, and returns it as UTF-8 bytes. Every
 * local function stamps its element with a Ref value from the shared `reference` counter, so the
 * order in which elements are created decides their numbering. Row builds either the header table
 * or the data-bound detail table from the parallel column arrays, and Band wraps each table or the
 * title labels into a report band.
 */
using System.Xml.Linq;
namespace BrivoVel.Server;
internal static class BalancePlanTemplate
{
    internal static byte[] Bytes()
    {
        // The four arrays are parallel over eight columns, and Row indexes all of them by position
        // in fields, so they must stay the same length. Positions 0 to 3 describe the asset side
        // and positions 4 to 7 the liability side.
        int reference=1; int[] widths=[50,250,120,124,50,250,120,125]; string[] captions={"Kod","AKTİF","Önceki Dönem","Cari Dönem","Kod","PASİF","Önceki Dönem","Cari Dönem"}; string[] fields={"AktifKodu","AktifAdi","AktifOncekiDonem","AktifCariDonem","PasifKodu","PasifAdi","PasifOncekiDonem","PasifCariDonem"};
        // Ref() runs here before any other element is built, so the report root always receives
        // Ref 1.
        XElement root=new("XtraReportsLayoutSerializer",Ref(),new XAttribute("SerializerVersion","24.1.6.0"),new XAttribute("ControlType","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),new XAttribute("Name","XtraReportMuhasebeBilancoWeb"),new XAttribute("DataMember","Bilanco"),new XAttribute("Landscape","true"),new XAttribute("PaperKind","A4"),new XAttribute("PageWidth",1169),new XAttribute("PageHeight",827),new XAttribute("Margins","40, 40, 40, 40"),new XAttribute("Version","24.1"));
        XElement title=new("Item1",Ref(),new XAttribute("ControlType","XRLabel"),new XAttribute("Name","ReportTitle"),new XAttribute("Text","Bilanço Raporu"),new XAttribute("Font","Tahoma, 16pt, style=Bold"),new XAttribute("SizeF","1089, 30"));
        XElement period=new("Item2",Ref(),new XAttribute("ControlType","XRLabel"),new XAttribute("Name","Periods"),new XAttribute("LocationFloat","0,32"),new XAttribute("SizeF","1089, 24"),Binding("'Cari Dönem: ' + [CariDonemTarihleri] + '   Önceki Dönem: ' + [OncekiDonemTarihleri]"));
        XElement[] bands=
        [
            Band("DetailBand","Detail",24,new XElement("Controls",Row(false))),Band("TopMarginBand","Top",40),Band("BottomMarginBand","Bottom",40),
            Band("ReportHeaderBand","ReportHeader",58,new XElement("Controls",title,period)),Band("PageHeaderBand","PageHeader",24,new XElement("Controls",Row(true)))
        ];
        // Band names every band element "Item1", so this loop renames them by array position to
        // Item1 through Item5.
        for(int i=0;i<bands.Length;i++) bands[i].Name="Item"+(i+1);
        root.Add(new XElement("Bands",bands));
        // Encoding.UTF8.GetBytes writes no byte-order mark, so the bytes start directly with the
        // root element.
        return System.Text.Encoding.UTF8.GetBytes(root.ToString());
        // Post-increment returns the current counter and then advances it, so each element gets a
        // distinct, consecutive Ref.
        XAttribute Ref(){return new("Ref",reference++);}
        XElement Binding(string expression)=>new("ExpressionBindings",new XElement("Item1",Ref(),new XAttribute("EventName","BeforePrint"),new XAttribute("PropertyName","Text"),new XAttribute("Expression",expression)));
        XElement Row(bool heading)
        {
            var cells=new XElement("Cells");
            for(int index=0;index<fields.Length;index++)
            {
                // Positions 2, 3, 6 and 7 (previous and current period on each side) count as
                // numeric, for example 6 % 4 = 2, so those cells are right-aligned and formatted
                // as n2.
                bool numeric=(index%4)>=2;
                var cell=new XElement("Item"+(index+1),Ref(),new XAttribute("ControlType","XRTableCell"),new XAttribute("Name",(heading?"Head":"Cell")+index),new XAttribute("Weight",widths[index]),new XAttribute("TextAlignment",numeric?"MiddleRight":"MiddleLeft"),new XAttribute("Padding","3, 3, 1, 1, 100"));
                if(heading) cell.SetAttributeValue("Text",captions[index]);
                else
                {
                    string field=fields[index];
                    // Numeric cells fall back through two totals: for AktifCariDonem the
                    // expression is IsNull([AktifCariDonem], IsNull([AktifCariDonemToplamAra],
                    // [AktifCariDonemToplamGenel])). Text cells bind the field directly.
                    cell.Add(Binding(numeric?$"IsNull([{field}], IsNull([{field}ToplamAra], [{field}ToplamGenel]))":"["+field+"]"));
                    if(numeric)cell.SetAttributeValue("TextFormatString","{0:n2}");
                }
                cells.Add(cell);
            }
            // The cells already hold Ref numbers, so the table and its row receive higher ones
            // than their own cells.
            return new XElement("Item1",Ref(),new XAttribute("ControlType","XRTable"),new XAttribute("Name",heading?"HeadTable":"DetailTable"),new XAttribute("SizeF","1089, 24"),new XAttribute("Borders","All"),new XAttribute("BorderColor","Silver"),new XAttribute("Font",heading?"Tahoma, 8pt, style=Bold":"Tahoma, 8pt"),
                new XElement("Rows",new XElement("Item1",Ref(),new XAttribute("ControlType","XRTableRow"),new XAttribute("Weight",1),cells)));
        }
        // When controls is null, XElement ignores the null content, so the margin bands get no
        // Controls child.
        XElement Band(string type,string name,int height,XElement? controls=null)=>new("Item1",Ref(),new XAttribute("ControlType",type),new XAttribute("Name",name),new XAttribute("HeightF",height),controls);
    }
}
