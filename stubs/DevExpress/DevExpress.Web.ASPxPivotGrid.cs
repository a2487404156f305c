// Stand-in for DevExpress.Web.ASPxPivotGrid (not served by any registry): a plain pivot control holding its fields,
// filter and options; the layout serializer writes the properties marked XtraSerializable.
using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.Data.Filtering;
using DevExpress.PivotGrid.Printing;
using DevExpress.Utils;
using DevExpress.Utils.Serializing;
using DevExpress.Web;
using DevExpress.XtraPivotGrid;

namespace DevExpress.Web.ASPxPivotGrid
{
    public enum FilterPanelMode { Default, Filter, Hidden }
    public class PivotGridWebOptionsLayout : OptionsLayoutBase { public static new readonly PivotGridWebOptionsLayout FullLayout = new PivotGridWebOptionsLayout(); }

    public class DataBindingBase { }
    public class ExpressionDataBinding : DataBindingBase { [XtraSerializable] public string Expression { get; set; } }

    public class PivotGridField
    {
        [XtraSerializable] public string ID { get; set; }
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
        public PivotGridFieldFilterValues FilterValues { get; } = new PivotGridFieldFilterValues();
    }
    public class PivotGridFieldCollection : List<PivotGridField> { }

    public class PivotGridWebOptionsData { [XtraSerializable] public PivotDataProcessingEngine DataProcessingEngine { get; set; } }
    public class PivotGridWebOptionsView { [XtraSerializable] public ScrollBarMode HorizontalScrollBarMode { get; set; } }
    public class PivotGridWebOptionsChartDataSource { [XtraSerializable] public bool ProvideRowGrandTotals { get; set; } [XtraSerializable] public bool ProvideColumnGrandTotals { get; set; } }
    public class PivotGridWebOptionsFilter { [XtraSerializable] public FilterPanelMode FilterPanelMode { get; set; } }
    public class PivotGridWebFilter { public CriteriaOperator Criteria { get; set; } public bool Enabled { get; set; } = true; }

    public class PivotCellInfo { public int RowIndex { get; set; } public int ColumnIndex { get; set; } }
    public class PivotChartDataSourceRow { public PivotCellInfo CellInfo { get; } = new PivotCellInfo(); }
    public class PivotCustomChartDataSourceRowsEventArgs : EventArgs { public List<PivotChartDataSourceRow> Rows { get; } = new List<PivotChartDataSourceRow>(); }

    public class ASPxPivotGrid : ASPxWebControl
    {
        public bool SaveStateToCookies { get; set; } = true;
        [XtraSerializable] public PivotGridFieldCollection Fields { get; } = new PivotGridFieldCollection();
        [XtraSerializable] public PivotGridWebOptionsData OptionsData { get; } = new PivotGridWebOptionsData();
        [XtraSerializable] public PivotGridWebOptionsView OptionsView { get; } = new PivotGridWebOptionsView();
        [XtraSerializable] public PivotGridWebOptionsChartDataSource OptionsChartDataSource { get; } = new PivotGridWebOptionsChartDataSource();
        [XtraSerializable] public PivotGridWebOptionsFilter OptionsFilter { get; } = new PivotGridWebOptionsFilter();
        public PivotGridWebFilter Filter { get; } = new PivotGridWebFilter();
        public object DataSource { get; set; }
        public event EventHandler<PivotCustomChartDataSourceRowsEventArgs> CustomChartDataSourceRows;
    }

    public class PivotCellValueInfo { public PivotGridValueType ValueType { get; set; } }
    public class WebCustomExportEventArgs : EventArgs
    {
        public WebPrintAppearanceObject Appearance { get; } = new WebPrintAppearanceObject();
        public bool ApplyAppearanceToBrickStyle { get; set; }
    }
    public class WebCustomExportCellEventArgs : WebCustomExportEventArgs { public PivotCellValueInfo RowValue { get; set; } public PivotCellValueInfo ColumnValue { get; set; } }

    /// <summary>The stand-in has no export engine.</summary>
    public class ASPxPivotGridExporter : ASPxWebControl
    {
        public string ASPxPivotGridID { get; set; }
        public event EventHandler<WebCustomExportEventArgs> CustomExportHeader;
        public event EventHandler<WebCustomExportEventArgs> CustomExportFieldValue;
        public event EventHandler<WebCustomExportCellEventArgs> CustomExportCell;
        static void Unsupported() { throw new NotSupportedException("Pivot export is not available in the DevExpress stand-in."); }
        public void ExportToXls(Stream stream) { Unsupported(); }
        public void ExportToXlsx(Stream stream) { Unsupported(); }
        public void ExportToPdf(Stream stream) { Unsupported(); }
        public void ExportToHtml(Stream stream) { Unsupported(); }
        public void ExportToImage(Stream stream) { Unsupported(); }
    }
}
