/*
 * Turns the state of a browser ASPxGridView into a saved layout for a DevExpress Windows GridView
 * over the same DataTable. WindowsLayout builds a temporary GridControl and view bound to the
 * table and makes sure each table column has a grid column. When a previous layout is supplied, it
 * checks that layout's XML root before restoring it. Browser column settings, the filter and total
 * summaries are then applied on top, so they win over the restored layout, and the result is saved
 * as full-layout bytes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Web.UI.WebControls;
using DevExpress.Utils;
using DevExpress.Web;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using GridView = DevExpress.XtraGrid.Views.Grid.GridView;

namespace Quantum.ReportDesigner {
    /// <summary>
    /// Converts the browser design grid to a Windows grid layout.
    /// </summary>
    public static class FreeReportGridLayout {
        /// <summary>
        /// original may be empty, meaning there is no previous layout. A non-empty array whose root
        /// is not an XtraSerializer element with application GridView or View throws
        /// ArgumentException.
        /// </summary>
        public static byte[] WindowsLayout(ASPxGridView current, DataTable table, byte[] original) {
            // Both grid objects exist only to produce the returned bytes and are disposed on
            // return.
            using (var control = new GridControl()) using (var view = new GridView(control)) {
                control.MainView = view; control.DataSource = table; view.PopulateColumns();
                // Fields that PopulateColumns did not create get a column named after the field's
                // ordinal, for example column3, with the field name as caption.
                foreach (DataColumn item in table.Columns)
                    if (view.Columns.ColumnByFieldName(item.ColumnName) == null) {
                        GridColumn added = view.Columns.AddField(item.ColumnName);
                        added.Name="column"+item.Ordinal;
                        added.Caption=item.ColumnName;
                        added.Visible=true;
                    }
                if (original.Length > 0) {
                    // This first pass only checks the document: DTDs are refused, nothing external
                    // is resolved, and input over five million characters fails to load.
                    using (XmlReader metadata = XmlReader.Create(new MemoryStream(original), new XmlReaderSettings
                        { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=5000000 })) {
                        XDocument root = XDocument.Load(metadata);
                        string application = root.Root==null ? null : (string)root.Root.Attribute("application");
                        if (root.Root==null || root.Root.Name.LocalName!="XtraSerializer" || (application!="GridView" && application!="View"))
                            throw new ArgumentException("ERP liste düzeni XML biçimi geçersiz.");
                    }
                    // Restoring reads a fresh stream over the same bytes, because the checking
                    // reader has already consumed the first one.
                    using (MemoryStream saved = new MemoryStream(original))
                        view.RestoreLayoutFromStream(saved, OptionsLayoutBase.FullLayout);
                }
                // Only browser data columns whose field has a matching Windows column are copied;
                // the rest are skipped.
                foreach (GridViewDataColumn source in current.Columns.OfType<GridViewDataColumn>()) {
                    GridColumn target = view.Columns.ColumnByFieldName(source.FieldName);
                    if (target == null) continue;
                    target.Caption = source.Caption;
                    target.Visible = source.Visible;
                    // A hidden column is dropped from the layout only when its visible index is -1.
                    target.VisibleIndex = source.Visible ? source.VisibleIndex : -1;
                    Unit width = source.Width;
                    // An empty width keeps the restored or default width; a set width is
                    // truncated, so 120.7 becomes 120.
                    if (!width.IsEmpty) target.Width = (int)source.Width.Value;
                    // Sort and group indexes are copied as they are and replace whatever the
                    // restored layout held.
                    target.SortIndex=source.SortIndex; target.SortOrder=source.SortOrder; target.GroupIndex=source.GroupIndex;
                    // Decimal fields get a two-decimal numeric format, so 1234.5 shows as 1,234.50
                    // under a culture with comma grouping.
                    if (table.Columns.Contains(source.FieldName) && table.Columns[source.FieldName].DataType==typeof(decimal)) {
                        target.DisplayFormat.FormatType=FormatType.Numeric; target.DisplayFormat.FormatString="N2";
                    }
                }
                // The browser filter replaces any restored filter, even when it is empty.
                view.ActiveFilterString = current.FilterExpression;
                foreach (ASPxSummaryItem summary in current.TotalSummary) {
                    // A column holds a single summary item, so a later summary for the same field
                    // overwrites an earlier one; summaries for fields with no column are dropped.
                    GridColumn column=view.Columns.ColumnByFieldName(summary.FieldName);
                    if (column!=null) column.SummaryItem.SetSummary(summary.SummaryType,summary.DisplayFormat);
                }
                using (MemoryStream target = new MemoryStream()) {
                    // FullLayout matches the option used for restoring, so every restored setting
                    // that was not overridden is written back.
                    view.SaveLayoutToStream(target, OptionsLayoutBase.FullLayout);
                    return target.ToArray();
                }
            }
        }
    }
}
