// Stand-in for DevExpress.XtraGrid.Columns (not served by any registry): grid columns as the layout serializer writes them.
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Serializing;

namespace DevExpress.XtraGrid.Columns
{
    public class GridColumnSummaryItem
    {
        [XtraSerializable] public SummaryItemType SummaryType { get; set; } = SummaryItemType.None;
        [XtraSerializable] public string DisplayFormat { get; set; }
        public void SetSummary(SummaryItemType summaryType, string displayFormat) { SummaryType = summaryType; DisplayFormat = displayFormat; }
    }

    public class GridColumn
    {
        [XtraSerializable] public string Name { get; set; }
        [XtraSerializable] public string FieldName { get; set; }
        [XtraSerializable] public string Caption { get; set; }
        [XtraSerializable] public bool Visible { get; set; }
        [XtraSerializable] public int VisibleIndex { get; set; } = -1;
        [XtraSerializable] public int Width { get; set; } = 75;
        [XtraSerializable] public int SortIndex { get; set; } = -1;
        [XtraSerializable] public ColumnSortOrder SortOrder { get; set; }
        [XtraSerializable] public int GroupIndex { get; set; } = -1;
        [XtraSerializable] public FormatInfo DisplayFormat { get; } = new FormatInfo();
        [XtraSerializable] public GridColumnSummaryItem SummaryItem { get; } = new GridColumnSummaryItem();
    }

    public class GridColumnCollection : List<GridColumn>
    {
        public GridColumn ColumnByFieldName(string fieldName) { return this.FirstOrDefault(c => c.FieldName == fieldName); }
        public GridColumn AddField(string fieldName) { var column = new GridColumn { FieldName = fieldName, Name = "col" + fieldName }; Add(column); return column; }
    }
}
