/*
 * Moves pivot grid layout between XML and live grids. Apply matches each serialized field to an
 * existing web field by FieldName, copies allowed properties and filter values, then copies grid
 * option groups and loads the filter criteria with field references rewritten to field IDs.
 * WindowsLayout serializes the web grid, recreates each field on a desktop PivotGridControl
 * through the same reflective Copy, carries filters and criteria over, and returns the saved
 * desktop layout bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Utils.Serializing;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.XtraPivotGrid;
using System.Xml.Linq;
using PivotGridField = DevExpress.Web.ASPxPivotGrid.PivotGridField;

namespace Quantum.ReportDesigner
{
  public static class PivotXmlAdapter
  {
    /// <summary>
    /// Top-level field property names that may be copied; other names are skipped, but elements
    /// nested under an allowed name are copied without this filter.
    /// </summary>
    static readonly string[] Fields = { "Area", "AreaIndex", "Caption", "Width", "MinWidth", "Visible", "SortOrder", "SortMode", "SummaryType", "GroupInterval", "CellFormat", "ValueFormat", "TotalCellFormat", "GrandTotalCellFormat", "Options", "TopValueCount", "TopValueType", "TopValueShowOthers", "SortBySummaryInfo", "UnboundExpression", "UnboundType", "TotalsVisibility", "AllowedAreas", "DataBinding" };
    /// <summary>
    /// The pivot must already hold its fields: a field element whose FieldName has no match throws,
    /// while elements without FieldName are ignored.
    /// </summary>
    public static void Apply(ASPxPivotGrid pivot, XDocument doc)
    {
      // The later criteria rewrite also walks this list, so a missing Fields element stops
      // everything here.
      var list = doc.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "Fields");
      if (list == null) throw new ArgumentException("Pivot XML alanları bulunamadı.");
      foreach (var f in list.Elements())
      {
        var key = f.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "FieldName");
        if (key == null) continue;
        var target = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(x => x.FieldName == key.Value);
        if (target == null) throw new ArgumentException("Pivot alanı aktarılamadı.");
        Copy(target, f, Fields);
        var filter = f.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "FilterValues");
        if (filter != null)
        {
          // Values come from descendants named Value at any depth, converted by their type
          // attribute.
          var values = filter.Descendants().Where(e => (string)e.Attribute("name") == "Value").Select(e => ConvertValue(e)).ToArray();
          var type = filter.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "FilterType");
          // The field keeps its current filter unless at least one value and a FilterType are
          // present; any type other than Included stores the values as excluded.
          if (values.Length > 0 && type != null)
          {
            target.FilterValues.FilterType = (PivotFilterType)Enum.Parse(typeof(PivotFilterType), type.Value);
            if (target.FilterValues.FilterType == PivotFilterType.Included) target.FilterValues.ValuesIncluded = values;
            else target.FilterValues.ValuesExcluded = values;
          }
        }
      }
      Copy(pivot, doc.Root, new [] { "OptionsData", "OptionsView", "OptionsCustomization", "OptionsChartDataSource", "OptionsDataField", "OptionsBehavior", "OptionsFilter" });
      // Prefilter is read only when ActiveFilter is absent.
      var active = doc.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "ActiveFilter") ??
        doc.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "Prefilter");
      if (active != null)
      {
        var type = active.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "CriteriaString");
        if (type != null && !string.IsNullOrWhiteSpace(type.Value))
        {
          var text = type.Value;
          foreach (var f in list.Elements())
          {
            var key = f.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "FieldName");
            if (key == null) continue;
            var target = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(x => x.FieldName == key.Value);
            if (target == null) continue;
            // References are rewritten to the web field ID. For example, with FieldName "Amount"
            // and ID "fieldAmount", "[Amount] > 5" becomes "[fieldAmount] > 5". The XML Name or ID
            // values are replaced before FieldName, and unmatched fields are skipped rather than
            // thrown on.
            foreach (var n in f.Elements().Where(e => (string)e.Attribute("name") == "Name" || (string)e.Attribute("name") == "ID")) if (!string.IsNullOrEmpty(n.Value)) text = text.Replace("[" + n.Value + "]", "[" + target.ID + "]");
            text = text.Replace("[" + target.FieldName + "]", "[" + target.ID + "]");
          }
          pivot.OptionsFilter.FilterPanelMode = FilterPanelMode.Filter;
          pivot.Filter.Criteria = CriteriaOperator.Parse(text);
          var on = active.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "Enabled") ?? doc.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "ActiveFilterEnabled");
          // Only a value of exactly "false" disables the filter; a missing element counts as
          // enabled.
          pivot.Filter.Enabled = on == null || on.Value != "false";
        }
      }
    }
    /// <summary>
    /// A blank criteria falls back to the web grid's filter criteria, or to an empty string when it
    /// has none.
    /// </summary>
    public static byte[] WindowsLayout(ASPxPivotGrid pivot, string criteria)
    {
      XDocument doc;
      using (var ms = new MemoryStream())
      {
        new XmlXtraSerializer().SerializeObject(pivot, ms, "PivotGrid", DevExpress.Web.ASPxPivotGrid.PivotGridWebOptionsLayout.FullLayout);
        ms.Position = 0;
        doc = XDocument.Load(ms);
      }
      using (var desktop = new PivotGridControl())
      {
        var fields = doc.Root.Elements().First(e => (string)e.Attribute("name") == "Fields");
        foreach (var xml in fields.Elements())
        {
          var key = xml.Elements().FirstOrDefault(e => (string)e.Attribute("name") == "FieldName");
          if (key == null) continue;
          // Fields start in the filter area, and the Area copied afterwards moves them when
          // present; First on the next line throws if the web grid has no field with this
          // FieldName.
          var design = desktop.Fields.Add(key.Value, PivotArea.FilterArea);
          var erp = pivot.Fields.Cast<PivotGridField>().First(x => x.FieldName == key.Value);
          var binding = erp.DataBinding as DevExpress.Web.ASPxPivotGrid.ExpressionDataBinding;
          // Only expression bindings are recreated; other binding kinds keep the default from Add.
          if (binding != null) design.DataBinding = new DevExpress.XtraPivotGrid.ExpressionDataBinding { Expression = binding.Expression };
          design.Name = erp.ID;
          Copy(design, xml, Fields);
          design.FilterValues.FilterType = erp.FilterValues.FilterType;
          if (erp.FilterValues.FilterType == PivotFilterType.Included) design.FilterValues.ValuesIncluded = erp.FilterValues.ValuesIncluded;
          else design.FilterValues.ValuesExcluded = erp.FilterValues.ValuesExcluded;
        }
        Copy(desktop, doc.Root, new [] { "OptionsData", "OptionsView", "OptionsCustomization", "OptionsChartDataSource", "OptionsDataField", "OptionsBehavior", "OptionsFilter" });
        desktop.OptionsData.DataProcessingEngine = PivotDataProcessingEngine.LegacyOptimized;
        desktop.Prefilter.CriteriaString = string.IsNullOrWhiteSpace(criteria) ? (Equals(pivot.Filter.Criteria, null) ? "" : pivot.Filter.Criteria.ToString()) : criteria;
        desktop.ActiveFilterEnabled = pivot.Filter.Enabled;
        using (var ms = new MemoryStream())
        {
          desktop.SaveLayoutToStream(ms, DevExpress.Utils.OptionsLayoutBase.FullLayout);
          return AccountingWorkspaceData.ValidateLayout(ms.ToArray());
        }
      }
    }
    /// <summary>
    /// An isnull="true" attribute yields DBNull.Value. A missing type means text, and an
    /// assembly-qualified type such as "System.Int32, mscorlib" is cut to "System.Int32". Unlisted
    /// types return the raw text, and malformed numbers or dates throw.
    /// </summary>
    static object ConvertValue(XElement e)
    {
      if ((string)e.Attribute("isnull") == "true") return DBNull.Value;
      var type = (string)e.Attribute("type") ?? "System.String";
      type = type.Split(',')[0];
      switch (type)
      {
        case "System.Decimal": return decimal.Parse(e.Value, CultureInfo.InvariantCulture);
        case "System.Double": return double.Parse(e.Value, CultureInfo.InvariantCulture);
        case "System.Int32": return int.Parse(e.Value, CultureInfo.InvariantCulture);
        case "System.Int16": return short.Parse(e.Value, CultureInfo.InvariantCulture);
        case "System.DateTime": return DateTime.Parse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        case "System.Boolean": return bool.Parse(e.Value);
        default: return e.Value;
      }
    }
    /// <summary>
    /// Matches each child's name attribute to a TypeDescriptor property. A child with elements
    /// recurses into the current property value with no name filter. A leaf is set only on writable
    /// string, enum, primitive or decimal properties. Blank text leaves enums and numbers
    /// unchanged, and conversion failures are rethrown naming the property.
    /// </summary>
    static void Copy(object target, XElement node, System.Collections.Generic.IEnumerable<string> allowed = null)
    {
      if (target == null) return;
      var properties = System.ComponentModel.TypeDescriptor.GetProperties(target);
      // FormatType children go first; the sort is stable, so the rest keep document order.
      foreach (var child in node.Elements().OrderBy(e => (string)e.Attribute("name") == "FormatType" ? 0 : 1))
      {
        var name = (string)child.Attribute("name");
        if (name == null || (allowed != null && !allowed.Contains(name))) continue;
        var p = properties[name];
        if (p == null) continue;
        if (child.HasElements) Copy(p.GetValue(target), child);
        else if (!p.IsReadOnly)
        {
          var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
          try
          {
            if (type == typeof(string)) p.SetValue(target, child.Value);
            else if (type.IsEnum && !string.IsNullOrWhiteSpace(child.Value)) p.SetValue(target, Enum.Parse(type, child.Value));
            else if (type.IsPrimitive || type == typeof(decimal))
              if (!string.IsNullOrWhiteSpace(child.Value)) p.SetValue(target, Convert.ChangeType(child.Value, type, CultureInfo.InvariantCulture));
          }
          catch (Exception ex) { throw new ArgumentException("ERP pivot özelliği aktarılamadı: " + name, ex); }
        }
      }
    }
  }
}
