using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraPivotGrid;
using Quantum.ReportDesigner;
using Xunit;
using WebField = DevExpress.Web.ASPxPivotGrid.PivotGridField;

public class PivotXmlAdapterTests
{
    [Fact]
    public void WebPivotBecomesDesktopLayoutWithCriteriaAndFilters()
    {
        var pivot = new DevExpress.Web.ASPxPivotGrid.ASPxPivotGrid();
        pivot.Fields.Add(new WebField { ID = "fieldHesap", FieldName = "Hesap", Caption = "Hesap", Area = PivotArea.RowArea });
        // This field's value comes from an expression binding rather than from FieldName. The
        // layout must carry that expression.
        var amount = new WebField { ID = "fieldTutar", FieldName = "Tutar", Area = PivotArea.DataArea, DataBinding = new DevExpress.Web.ASPxPivotGrid.ExpressionDataBinding { Expression = "[Borc]-[Alacak]" } };
        amount.FilterValues.FilterType = PivotFilterType.Included; amount.FilterValues.ValuesIncluded = new object[] { 5m };
        pivot.Fields.Add(amount);
        // The second argument becomes the layout's CriteriaString. The result is the XML bytes of
        // a desktop pivot layout.
        var root = XDocument.Load(new MemoryStream(PivotXmlAdapter.WindowsLayout(pivot, "[fieldTutar] > 0"))).Root;
        // Takes the first property with that name in document order, searched at any depth below
        // e.
        string Value(XElement e, string name) => e.Descendants("property").First(p => (string)p.Attribute("name") == name).Value;
        var fields = root.Elements().First(e => (string)e.Attribute("name") == "Fields").Elements().ToList();
        Assert.Equal("XtraSerializer", root.Name.LocalName);
        Assert.Equal(new[] { "fieldHesap", "fieldTutar" }, fields.Select(f => Value(f, "Name")));
        Assert.Equal("RowArea", Value(fields[0], "Area"));
        Assert.Equal("[Borc]-[Alacak]", Value(fields[1], "Expression"));
        Assert.Equal("Included", Value(fields[1], "FilterType"));
        // The included filter value 5m is written as "5".
        Assert.Equal("5", Value(fields[1], "Value"));
        Assert.Equal("[fieldTutar] > 0", Value(root, "CriteriaString"));
        Assert.Equal("LegacyOptimized", Value(root, "DataProcessingEngine"));
    }
}
