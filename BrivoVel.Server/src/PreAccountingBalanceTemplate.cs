/*
 * Builds a serialized XtraReports layout for a landscape A4 pre-accounting balance report, and
 * merges the template's conditional formatting into stored layouts. Bytes assembles the XML tree
 * from local helper functions. Those helpers share one running Ref counter, so each element they
 * create gets a distinct Ref. Ensure parses a stored layout and returns the fresh template when
 * the detail band is missing or empty. Otherwise it copies the template's non-Text expression
 * bindings for two named controls into the stored layout, numbering the new Refs above the stored
 * maximum.
 */
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class PreAccountingBalanceTemplate
{
    internal static byte[] Bytes()
    {
        // The local functions capture this counter, so Refs follow creation order rather than
        // document order.
        int reference = 1;
        XAttribute Ref() => new(nameof(Ref), reference++);
        // Every binding is created as Item1, and callers rename it to its position.
        XElement Binding(string property, string expression) => new("Item1", Ref(), new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", property), new XAttribute("Expression", expression));
        // Renames each binding to its index, so three bindings become Item1, Item2 and Item3.
        XElement Bind((string Property, string Expression)[] bindings) => new("ExpressionBindings", bindings.Select((value, i) => { var item = Binding(value.Property, value.Expression); item.Name = "Item" + (i + 1).ToString(); return item; }));
        // When bind is true, text is an expression: the Text attribute is left empty and a Text
        // binding carries it. When bind is false, no bindings element is added, because XElement
        // ignores null content.
        XElement Label(string name, string text, string location, string size, bool bind = false) => new("Item1", Ref(), new XAttribute("ControlType", "XRLabel"), new XAttribute("Name", name), new XAttribute("Text", bind ? "" : text), new XAttribute("Font", "Tahoma, 10pt, style=Bold"), new XAttribute("LocationFloat", location), new XAttribute("SizeF", size), bind ? Bind([("Text", text)]) : null);
        // Passing no controls yields a band with no Controls element at all.
        XElement Band(string type, string name, int height, XElement? controls = null) => new("Item1", Ref(), new XAttribute("ControlType", type), new XAttribute("Name", name), new XAttribute("HeightF", height), controls);
        // The three arrays are parallel and indexed by column. The widths become cell Weights and
        // sum to 349+100+50+70+4×130 = 1089, the table width.
        int[] widths = [349, 100, 50, 70, 130, 130, 130, 130];
        string[] captions = ["Kalem", "Döviz Tutarı", "Döviz", "Kur", "Try Tutar", "Usd Tutar", "Güncel Try Tutar", "Güncel Usd Tutar"];
        string[] fields = ["KalemAdi", "DovizTutar", "DovizCinsi", "Kur", "TutarHareketTRY", "TutarHareketUSD", "TutarTRY", "TutarUSD"];
        XElement Table(bool heading)
        {
            XElement cells = new("Cells");
            for (int i = 0; i < fields.Length; i++)
            {
                // Columns 0 and 2 are text; every other column is right-aligned with two-decimal
                // formatting.
                bool numeric = i != 0 && i != 2;
                // Heading cells are named Head0..Head7 and are always centered, while detail cells
                // are named Cell0..Cell7.
                XElement cell = new("Item" + (i + 1).ToString(), Ref(), new XAttribute("ControlType", "XRTableCell"), new XAttribute("Name", (heading ? "Head" : "Cell") + i.ToString()), new XAttribute("Weight", widths[i]), new XAttribute("TextAlignment", heading ? "MiddleCenter" : numeric ? "MiddleRight" : "MiddleLeft"), new XAttribute("TextFormatString", numeric ? "{0:n2}" : ""), new XAttribute("Padding", "3, 3, 1, 1, 100"));
                // Heading cells get static captions on a light gray background, and detail cells
                // bind Text to their field, for example [Kur].
                if (heading) { cell.SetAttributeValue("Text", captions[i]); cell.SetAttributeValue("BackColor", "240, 240, 240"); }
                else cell.Add(Bind([("Text", "[" + fields[i] + "]")]));
                cells.Add(cell);
            }
            // Heading and detail tables are 22 and 18 high, matching their band heights, and each
            // has a single row.
            var table = new XElement("Item1", Ref(), new XAttribute("ControlType", "XRTable"), new XAttribute("Name", heading ? "HeadTable" : "tblOnMuhasebeDetay"), new XAttribute("SizeF", "1089, " + (heading ? 22 : 18)), new XAttribute("LocationFloat", "0,0"), new XAttribute("Borders", "All"), new XAttribute("BorderColor", "Silver"), new XAttribute("Font", heading ? "Tahoma, 8pt, style=Bold" : "Tahoma, 8pt"), new XElement("Rows", new XElement("Item1", Ref(), new XAttribute("ControlType", "XRTableRow"), new XAttribute("Weight", 1), cells)));
            // Row styling is keyed on SatirTipi. Value 0 gives a blue background with white bold
            // text, 2 gives dim gray italic on white, 5 gives dark blue regular text, and unlisted
            // values give black regular text on white.
            if (!heading) table.Add(Bind([("BackColor", "Iif([SatirTipi] == 0, '65, 105, 225', [SatirTipi] == 3, '255, 250, 220', [SatirTipi] == 4, '220, 255, 220', 'White')"), ("ForeColor", "Iif([SatirTipi] == 0, 'White', [SatirTipi] == 2, 'DimGray', [SatirTipi] == 5, '40, 80, 120', 'Black')"), ("Font", "Iif([SatirTipi] == 2, 'Tahoma, 8pt, style=Italic', [SatirTipi] == 0 Or [SatirTipi] == 1 Or [SatirTipi] == 3 Or [SatirTipi] == 4, 'Tahoma, 8pt, style=Bold', 'Tahoma, 8pt')")]));
            return table;
        }
        var root = new XElement("XtraReportsLayoutSerializer", new XAttribute("SerializerVersion", "24.1.6.0"), Ref(), new XAttribute("ControlType", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"), new XAttribute("Name", "XtraReportOnMuhasebeBilanco"), new XAttribute("DataMember", "OnMuhasebeBilanco"), new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"), new XAttribute("PageWidth", "1169"), new XAttribute("PageHeight", "827"), new XAttribute("Margins", "40, 40, 40, 40"), new XAttribute("Version", "24.1"));
        var company = Label("Company", "[SirketUnvani]", "0,2", "1089,18", true);
        var title = Label("Title", "Ön Muhasebe Bilanço", "0,22", "1089,22");
        // Both labels are created as Item1, so the title is renamed to keep the ReportHeader
        // controls at Item1 and Item2.
        title.Name = "Item2";
        var section = Label("lblOnMuhasebeBolum", "[Bolum]", "0,2", "1089,22", true);
        section.SetAttributeValue("ForeColor", "White");
        // This BackColor binding goes after the Text binding; BolumSira 2 gives a red header and
        // any other value gives blue.
        section.Element("ExpressionBindings")!.Add(Binding("BackColor", "Iif([BolumSira] == 2, '178, 34, 34', '65, 105, 225')"));
        // Binding always names its element Item1, so the appended binding is renamed to its
        // position.
        section.Element("ExpressionBindings")!.Elements().Last().Name = "Item2";
        var group = Band("GroupHeaderBand", "Group", 26, new XElement("Controls", section));
        // The group header repeats on every page and groups rows ascending by BolumSira.
        group.SetAttributeValue("RepeatEveryPage", "true");
        group.Add(new XElement("GroupFields", new XElement("Item1", Ref(), new XAttribute("FieldName", "BolumSira"), new XAttribute("SortOrder", "Ascending"))));
        XElement[] bands =
        [
            Band("DetailBand", "Detail", 18, new XElement("Controls", Table(false))),
            Band("TopMarginBand", "Top", 30), Band("BottomMarginBand", "Bottom", 30),
            Band("ReportHeaderBand", "ReportHeader", 48, new XElement("Controls", company, title)),
            Band("PageHeaderBand", "PageHeader", 22, new XElement("Controls", Table(true))),
            group
        ];
        // Each band is renamed to its position, Item1 through Item6.
        for (int i = 0; i < bands.Length; i++) bands[i].Name = "Item" + (i + 1).ToString();
        root.Add(new XElement("Bands", bands));
        // XDocument.ToString writes no XML declaration; the text is encoded as UTF-8.
        return System.Text.Encoding.UTF8.GetBytes(new XDocument(root).ToString());
    }

    internal static byte[] Ensure(byte[] layout)
    {
        // The layout must be UTF-8 XML; otherwise parsing throws.
        var stored = XDocument.Parse(System.Text.Encoding.UTF8.GetString(layout));
        var detail = stored.Descendants().FirstOrDefault(e => e.Attribute("ControlType")?.Value.Contains("DetailBand") == true);
        // If there is no detail band, or it has no controls, the stored layout is replaced
        // wholesale by the template.
        if (detail?.Element("Controls")?.Elements().Any() != true) return Bytes();

        var template = XDocument.Parse(System.Text.Encoding.UTF8.GetString(Bytes()));
        // New Refs start above the largest numeric Ref, with missing or non-numeric values
        // counting as 0; a stored maximum of 57 starts copies at 58.
        int reference = stored.Descendants().Select(e => int.TryParse(e.Attribute("Ref")?.Value, out var value) ? value : 0).DefaultIfEmpty().Max() + 1;
        // Only these two controls are updated, and a control absent from the stored layout is
        // skipped.
        foreach (var name in new[] { "tblOnMuhasebeDetay", "lblOnMuhasebeBolum" })
        {
            var target = stored.Descendants().FirstOrDefault(e => e.Attribute("Name")?.Value == name);
            if (target is null) continue;
            // Bytes creates exactly one control with each name, so Single finds it.
            var source = template.Descendants().Single(e => e.Attribute("Name")?.Value == name).Element("ExpressionBindings")!;
            var bindings = target.Element("ExpressionBindings");
            if (bindings is null) { bindings = new XElement("ExpressionBindings"); target.Add(bindings); }
            // Text bindings are skipped so stored text expressions survive, while the styling
            // bindings are replaced.
            foreach (var expression in source.Elements().Where(e => e.Attribute("PropertyName")?.Value != "Text"))
            {
                // ToArray snapshots the matches before removal, and every existing binding for the
                // same property is removed.
                foreach (var old in bindings.Elements().Where(e => e.Attribute("PropertyName")?.Value == expression.Attribute("PropertyName")?.Value).ToArray()) old.Remove();
                // The copy gets a fresh Ref so it doesn't collide with stored ones.
                var copy = new XElement(expression); copy.SetAttributeValue("Ref", reference++); bindings.Add(copy);
            }
            // Renumbers bindings Item1.. after the removals and appends.
            int n = 0; foreach (var item in bindings.Elements()) item.Name = "Item" + (++n).ToString();
        }
        return System.Text.Encoding.UTF8.GetBytes(stored.ToString());
    }
}
