/*
 * Builds a landscape A4 DevExpress XtraReports layout as XML and returns it as UTF-8 bytes. The
 * layout has a report header with a title plus company and period labels, a bold column-header
 * table and a detail table bound to the "Bilanco" data member. Every element gets its Ref from the
 * single counter id, which the local helpers also advance, so Refs are unique and follow creation
 * order.
 */
using System;
using System.Text;
using System.Xml.Linq;
namespace BrivoVel.Server
{
    internal static class AccountingPeriodBalanceTemplate
    {
        internal static byte[] Bytes()
        {
            int id = 1;
            // These three arrays are parallel and must stay the same length, because CellsTable
            // loops over fields.Length and indexes captions and weights with the same i.
            string[] fields = {"AktifPasif","BilancoGrupAdi","HesapKodu","HesapAdi","Borc","Alacak","Tutar"};
            string[] captions = {"Taraf","Grup","Hesap Kodu","Hesap Adı","Borç","Alacak","Tutar"};
            // The weights sum to 1089 (70+210+80+300+140+140+149), which matches the 1089 table
            // width and the 1169 page width minus the 40 and 40 side margins.
            int[] weights = {70,210,80,300,140,140,149};
            var title = new XElement("Item1",new XAttribute("Ref",id++),new XAttribute("ControlType","XRLabel"),new XAttribute("Name","Title"),new XAttribute("Text","Bilanço — Dönem Hareketleri"),new XAttribute("Font","Tahoma, 16pt, style=Bold"),new XAttribute("SizeF","1089,32"));
            var company = new XElement("Item2",new XAttribute("Ref",id++),new XAttribute("ControlType","XRLabel"),new XAttribute("Name","Company"),new XAttribute("LocationFloat","0,34"),new XAttribute("SizeF","1089,20"),Bind("[Sirket]"));
            var period = new XElement("Item3",new XAttribute("Ref",id++),new XAttribute("ControlType","XRLabel"),new XAttribute("Name","Period"),new XAttribute("LocationFloat","0,56"),new XAttribute("SizeF","1089,20"),Bind("[Donem]"));
            var bands = new[]
            {
                Band("DetailBand","Detail",26,new XElement("Controls",CellsTable(false))),
                Band("TopMarginBand","Top",40),
                Band("BottomMarginBand","Bottom",40),
                Band("ReportHeaderBand","ReportHeader",84,new XElement("Controls",title,company,period)),
                Band("PageHeaderBand","PageHeader",26,new XElement("Controls",CellsTable(true)))
            };
            // Band names every band "Item1", so the bands are renumbered Item1 to Item5 here to
            // match the numbered Item children used elsewhere in the layout.
            for(int i=0;i<bands.Length;i++)bands[i].Name="Item"+(i+1);
            // The root takes its Ref only after all child elements have been built, so it receives
            // the highest number.
            var layout=new XElement("XtraReportsLayoutSerializer",
                new XAttribute("Ref",id++),
                new XAttribute("SerializerVersion","24.1.6.0"),
                new XAttribute("ControlType","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),
                new XAttribute("Name","XtraReportPeriodBalanceWeb"),
                new XAttribute("DataMember","Bilanco"),
                new XAttribute("Landscape","true"),
                new XAttribute("PaperKind","A4"),
                new XAttribute("PageWidth",1169),
                new XAttribute("PageHeight",827),
                new XAttribute("Margins","40,40,40,40"),
                new XAttribute("Version","24.1"),
                new XElement("Bands",bands));
            return Encoding.UTF8.GetBytes(layout.ToString());
            // Each call advances the same counter as the explicit id++ calls above, which keeps
            // every Ref distinct.
            XAttribute Ref() { return new XAttribute("Ref",id++); }
            XElement Bind(string value) { return new XElement("ExpressionBindings",new XElement("Item1",Ref(),new XAttribute("EventName","BeforePrint"),new XAttribute("PropertyName","Text"),new XAttribute("Expression",value))); }
            XElement Band(string type,string name,int height,XElement controls=null) { return new XElement("Item1",Ref(),new XAttribute("ControlType",type),new XAttribute("Name",name),new XAttribute("HeightF",height),controls); }
            XElement CellsTable(bool header)
            {
                var cells=new XElement("Cells");
                for(int i=0;i<fields.Length;i++)
                {
                    // Indices 4 to 6 (Borc, Alacak, Tutar) are the amount columns, so they are
                    // right-aligned. The first four columns stay left-aligned.
                    var cell=new XElement("Item"+(i+1),Ref(),new XAttribute("ControlType","XRTableCell"),new XAttribute("Name",(header?"Header":"Value")+i),new XAttribute("Weight",weights[i]),new XAttribute("Padding","3,3,2,2,100"),new XAttribute("TextAlignment",i>=4?"MiddleRight":"MiddleLeft"));
                    // Header cells get fixed caption text and a shaded background. Value cells
                    // instead bind an expression such as "[Borc]", and the amount columns are
                    // formatted with two decimals via {0:n2}.
                    if(header){cell.SetAttributeValue("Text",captions[i]);cell.SetAttributeValue("BackColor","#FFE8EDF3");}
                    else{cell.Add(Bind("["+fields[i]+"]"));if(i>=4)cell.SetAttributeValue("TextFormatString","{0:n2}");}
                    cells.Add(cell);
                }
                return new XElement("Item1",Ref(),new XAttribute("ControlType","XRTable"),new XAttribute("Name",header?"Headers":"Values"),new XAttribute("SizeF","1089,26"),new XAttribute("Font",header?"Tahoma, 8pt, style=Bold":"Tahoma, 8pt"),new XAttribute("Borders","All"),new XAttribute("BorderColor","Silver"),new XElement("Rows",new XElement("Item1",Ref(),new XAttribute("ControlType","XRTableRow"),new XAttribute("Weight",1),cells)));
            }
        }
    }
}
