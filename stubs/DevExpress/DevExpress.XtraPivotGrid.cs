// Stand-in for DevExpress.XtraPivotGrid (not served by any registry): only the types that the project's files call.
using System.Collections.Generic;
using System.IO;
using DevExpress.Utils;
using DevExpress.Utils.Serializing;
namespace DevExpress.XtraPivotGrid
{
    public enum PivotArea { RowArea, ColumnArea, FilterArea, DataArea }
    public enum PivotSummaryType { Count, Sum, Min, Max, Average, StdDev, StdDevp, Var, Varp, Custom, CountDistinct, Median, Mode }
    public enum PivotFilterType { Excluded, Included }
    public enum PivotSortOrder { Ascending, Descending }
    public enum PivotGridValueType { Value, Total, GrandTotal, CustomTotal }
    public enum PivotDataProcessingEngine { Default, Legacy, LegacyOptimized, Optimized }

    public class DataBindingBase { }
    public class ExpressionDataBinding : DataBindingBase { [XtraSerializable] public string Expression { get; set; } }
    public class PivotGridFieldFilterValues
    {
        [XtraSerializable] public PivotFilterType FilterType { get; set; }
        [XtraSerializable] public object[] ValuesIncluded { get; set; } = new object[0];
        [XtraSerializable] public object[] ValuesExcluded { get; set; } = new object[0];
    }
    /// <summary>A desktop pivot field; the layout serializer writes the properties marked XtraSerializable.</summary>
    public class PivotGridField
    {
        [XtraSerializable] public string Name { get; set; }
        [XtraSerializable] public string FieldName { get; set; }
        [XtraSerializable] public string Caption { get; set; }
        [XtraSerializable] public PivotArea Area { get; set; }
        [XtraSerializable] public int AreaIndex { get; set; } = -1;
        [XtraSerializable] public int Width { get; set; } = 100;
        [XtraSerializable] public bool Visible { get; set; } = true;
        [XtraSerializable] public PivotSortOrder SortOrder { get; set; }
        [XtraSerializable] public PivotSummaryType SummaryType { get; set; } = PivotSummaryType.Sum;
        [XtraSerializable] public FormatInfo CellFormat { get; } = new FormatInfo();
        [XtraSerializable] public FormatInfo ValueFormat { get; } = new FormatInfo();
        [XtraSerializable] public DataBindingBase DataBinding { get; set; }
        [XtraSerializable] public PivotGridFieldFilterValues FilterValues { get; } = new PivotGridFieldFilterValues();
    }
    public class PivotGridFieldCollection : List<PivotGridField>
    {
        public PivotGridField Add(string fieldName, PivotArea area) { var field = new PivotGridField { FieldName = fieldName, Area = area }; Add(field); return field; }
    }
    public class PivotGridOptionsData { [XtraSerializable] public PivotDataProcessingEngine DataProcessingEngine { get; set; } }
    public class PivotGridPrefilter { [XtraSerializable] public string CriteriaString { get; set; } = ""; }
    /// <summary>The desktop pivot control, used only to write its layout.</summary>
    public class PivotGridControl : System.ComponentModel.Component
    {
        [XtraSerializable] public PivotGridFieldCollection Fields { get; } = new PivotGridFieldCollection();
        [XtraSerializable] public PivotGridOptionsData OptionsData { get; } = new PivotGridOptionsData();
        [XtraSerializable] public PivotGridPrefilter Prefilter { get; } = new PivotGridPrefilter();
        [XtraSerializable] public bool ActiveFilterEnabled { get; set; } = true;
        public void SaveLayoutToStream(Stream stream, OptionsLayoutBase options) { new XmlXtraSerializer().SerializeObject(this, stream, "PivotGrid", options); }
    }
}
