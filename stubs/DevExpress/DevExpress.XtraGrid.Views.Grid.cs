// Stand-in for DevExpress.XtraGrid.Views.Grid (not served by any registry): a grid view whose columns come from a DataTable
// and whose layout is the XtraSerializer XML of its columns and filter.
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Utils;
using DevExpress.Utils.Serializing;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Grid
{
    public class GridView : System.IDisposable
    {
        readonly GridControl grid;
        public GridView(GridControl grid) { this.grid = grid; }
        [XtraSerializable] public GridColumnCollection Columns { get; } = new GridColumnCollection();
        [XtraSerializable] public string ActiveFilterString { get; set; } = "";

        /// <summary>One visible column per column of the grid's DataTable (or DataView), in order.</summary>
        public void PopulateColumns()
        {
            var table = grid.DataSource as DataTable ?? (grid.DataSource as DataView)?.Table;
            Columns.Clear();
            if (table == null) return;
            foreach (DataColumn column in table.Columns)
                Columns.Add(new GridColumn { Name = "col" + column.ColumnName, FieldName = column.ColumnName, Caption = column.ColumnName, Visible = true, VisibleIndex = column.Ordinal });
        }

        public void SaveLayoutToStream(Stream stream, OptionsLayoutBase options) { new XmlXtraSerializer().SerializeObject(this, stream, "View", options); }
        public void RestoreLayoutFromStream(Stream stream, OptionsLayoutBase options) { XmlXtraSerializer.Restore(this, XDocument.Load(stream).Root, "FieldName"); }
        public void Dispose() { }
    }
}
