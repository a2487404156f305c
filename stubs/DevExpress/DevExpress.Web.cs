// Stand-in for DevExpress.Web (not served by any registry): plain WebForms controls holding the settings AllevikReportDesigner sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI.WebControls;
using DevExpress.Data;
using DevExpress.Utils.Serializing;

namespace DevExpress.Web
{
    public enum ScrollBarMode { Hidden, Visible, Auto }

    /// <summary>Client-side handler texts, written into the page as they are given.</summary>
    public class ClientSideEvents
    {
        public string Init { get; set; }
        public string BeginCallback { get; set; }
        public string EndCallback { get; set; }
        public string CallbackError { get; set; }
        public string CallbackComplete { get; set; }
        public string CellClick { get; set; }
        public string DocumentChanged { get; set; }
        public string CellEndEdit { get; set; }
        public string BeginSynchronization { get; set; }
        public string EndSynchronization { get; set; }
        public string CustomCommandExecuted { get; set; }
    }

    /// <summary>Base of the stand-in controls: a div carrying the client instance name.</summary>
    public class ASPxWebControl : WebControl
    {
        public ASPxWebControl() : base(System.Web.UI.HtmlTextWriterTag.Div) { }
        public string ClientInstanceName { get; set; }
        public ClientSideEvents ClientSideEvents { get; } = new ClientSideEvents();
        protected override void AddAttributesToRender(System.Web.UI.HtmlTextWriter writer) { base.AddAttributesToRender(writer); if (!string.IsNullOrEmpty(ClientInstanceName)) writer.AddAttribute("data-client-instance", ClientInstanceName); }
    }

    public class GridViewSettings
    {
        public bool ShowFilterRow { get; set; }
        public bool ShowGroupPanel { get; set; }
        public bool ShowFooter { get; set; }
        public ScrollBarMode HorizontalScrollBarMode { get; set; }
        public ScrollBarMode VerticalScrollBarMode { get; set; }
    }
    public class GridViewBehaviorSettings { public bool AllowSelectByRowClick { get; set; } }
    public class GridViewPagerSettings { public int PageSize { get; set; } = 10; }

    public class GridViewColumn
    {
        public string Caption { get; set; }
        public Unit Width { get; set; }
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; } = -1;
    }
    public class GridViewDataColumn : GridViewColumn
    {
        public string FieldName { get; set; }
        public int GroupIndex { get; set; } = -1;
        public int SortIndex { get; set; } = -1;
        public ColumnSortOrder SortOrder { get; set; }
    }
    public class TextBoxProperties { public string DisplayFormatString { get; set; } }
    public class GridViewDataTextColumn : GridViewDataColumn { public TextBoxProperties PropertiesTextEdit { get; } = new TextBoxProperties(); }
    public class GridViewColumnCollection : List<GridViewColumn> { }

    public class ASPxSummaryItem
    {
        public string FieldName { get; set; }
        public SummaryItemType SummaryType { get; set; }
        public string DisplayFormat { get; set; }
    }
    public class ASPxSummaryItemCollection : List<ASPxSummaryItem> { }

    public class ASPxGridViewTableDataCellEventArgs : EventArgs
    {
        public ASPxGridViewTableDataCellEventArgs(GridViewDataColumn column, TableCell cell, object value) { DataColumn = column; Cell = cell; CellValue = value; }
        public GridViewDataColumn DataColumn { get; }
        public TableCell Cell { get; }
        public object CellValue { get; }
    }
    public delegate void ASPxGridViewTableDataCellEventHandler(object sender, ASPxGridViewTableDataCellEventArgs e);

    public class ASPxGridView : ASPxWebControl
    {
        public bool AutoGenerateColumns { get; set; } = true;
        public GridViewSettings Settings { get; } = new GridViewSettings();
        public GridViewBehaviorSettings SettingsBehavior { get; } = new GridViewBehaviorSettings();
        public GridViewPagerSettings SettingsPager { get; } = new GridViewPagerSettings();
        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();
        public ASPxSummaryItemCollection TotalSummary { get; } = new ASPxSummaryItemCollection();
        public string FilterExpression { get; set; } = "";
        public object DataSource { get; set; }
        public event ASPxGridViewTableDataCellEventHandler HtmlDataCellPrepared;
        /// <summary>The client layout text is kept as given; the stand-in has no client to apply it.</summary>
        public void LoadClientLayout(string layout) { ClientLayout = layout; }
        internal string ClientLayout;
    }

    /// <summary>The stand-in has no export engine.</summary>
    public class ASPxGridViewExporter : ASPxWebControl
    {
        public string GridViewID { get; set; }
        public void WritePdf(Stream stream) { throw new NotSupportedException("Grid export is not available in the DevExpress stand-in."); }
        public void WriteXls(Stream stream) { throw new NotSupportedException("Grid export is not available in the DevExpress stand-in."); }
        public void WriteXlsx(Stream stream) { throw new NotSupportedException("Grid export is not available in the DevExpress stand-in."); }
    }

    public enum FilterControlColumnType { Default, String, Integer, Decimal, DateTime, Boolean }
    public class FilterControlColumn
    {
        public string PropertyName { get; set; }
        public string DisplayName { get; set; }
        public FilterControlColumnType ColumnType { get; set; }
    }

    /// <summary>Keeps the criteria text; the stand-in has no client editor, so the applied text is the one set on FilterExpression.</summary>
    public class ASPxFilterControl : ASPxWebControl
    {
        public bool EnableCallBacks { get; set; } = true;
        public List<FilterControlColumn> Columns { get; } = new List<FilterControlColumn>();
        public string FilterExpression { get; set; } = "";
        public bool IsFilterExpressionValid() { return true; }
        public void ApplyFilter() { }
        public void ClearFilter() { FilterExpression = ""; }
        public string GetFilterExpressionForDataSet() { return FilterExpression ?? ""; }
    }

    public class CallbackEventArgs : EventArgs
    {
        public CallbackEventArgs(string parameter) { Parameter = parameter; }
        public string Parameter { get; }
        public string Result { get; set; }
    }
    public delegate void CallbackEventHandler(object sender, CallbackEventArgs e);
    public class ASPxCallback : ASPxWebControl { public event CallbackEventHandler Callback; }

    public class RibbonItemBase { public string Name { get; set; } public string Text { get; set; } }
    public class RibbonButtonItem : RibbonItemBase { }
    public class RibbonGroup { public string Text { get; set; } public List<RibbonItemBase> Items { get; } = new List<RibbonItemBase>(); }
    public class RibbonTab { public string Name { get; set; } public string Text { get; set; } public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>(); }
}
