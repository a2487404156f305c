/*
 * Builds an accounting workspace web page from a JSON snapshot read from a per-request directory,
 * in one of two modes. Spreadsheet mode shows an editable workbook with XLSX, XLS and PDF
 * downloads. Analytic mode shows a filter editor, a pivot grid and a chart that reads the pivot.
 * All controls are created in OnInit on every request, so postback events and view state reach
 * them. The pivot layout comes from the snapshot, then from a saved XML draft in the same
 * directory. SavePivot rewrites that draft on save, export, upload and download, so the next
 * request loads it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Spreadsheet;
using DevExpress.Utils;
using DevExpress.Utils.Serializing;
using DevExpress.Web;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.Web.ASPxSpreadsheet;
using DevExpress.XtraCharts;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraSpreadsheet;
using Newtonsoft.Json.Linq;
using PivotGridField = DevExpress.Web.ASPxPivotGrid.PivotGridField;
using ExpressionDataBinding = DevExpress.Web.ASPxPivotGrid.ExpressionDataBinding;
using PivotChartDataSourceRow = DevExpress.Web.ASPxPivotGrid.PivotChartDataSourceRow;

namespace Quantum.ReportDesigner;

/// <summary>
/// Serves both modes; the `tax` and `analytic` flags, set once in OnInit, decide which controls
/// exist, so code that touches `sheet`, `pivot` or `chart` must check the matching mode first.
/// </summary>
public class AccountingWorkspacePage : System.Web.UI.Page
{
    private ASPxPivotGrid pivot;
    private ASPxSpreadsheet sheet;
    private ASPxFilterControl filter;
    private DevExpress.XtraCharts.Web.WebChartControl chart;
    private DropDownList chartType;
    private CheckBox rowsAsSeries, rowTotals, columnTotals, selectionOnly;
    private HiddenField selectedCells;
    private FileUpload upload;
    /// <summary>
    /// Parsed workspace description; its keys such as mode, title, rowFields, dataFields, webLayout
    /// and purchaseSummaries steer nearly every choice below.
    /// </summary>
    private JObject snapshot;
    /// <summary>
    /// Rows behind the pivot and filter; its DefaultView is the pivot data source, so Bind narrows
    /// the pivot by setting that view's RowFilter.
    /// </summary>
    private DataTable table;
    /// <summary>
    /// Folder for the current request; pivot-draft.xml is read from and written to it.
    /// </summary>
    private string directory;
    private bool analytic;
    private bool tax;
    /// <summary>
    /// Filter criteria and enabled flag as they stood right after the draft layout was loaded in
    /// OnInit, kept so OnLoad can put them back on the first GET.
    /// </summary>
    private DevExpress.Data.Filtering.CriteriaOperator restoredCriteria;
    private bool restoredFilterEnabled;

    /// <summary>
    /// Wraps a postback button whose Click runs the given delegate; handlers run during the
    /// postback event phase, after OnLoad and before OnPreRender.
    /// </summary>
    private System.Web.UI.WebControls.Button Action(string label, Action run)
    {
        Button button = new Button { Text = label, UseSubmitBehavior = true };
        button.Click += (_, __) => run();
        return button;
    }


    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        // The whole document tree, including html, head and body, is built in code instead of
        // markup.
        HtmlGenericControl root = new HtmlGenericControl("html");
        Controls.Add(root);
        HtmlHead head = new HtmlHead();
        root.Controls.Add(head);
        HtmlGenericControl body = new HtmlGenericControl("body");
        root.Controls.Add(body);
        directory = GatewayModule.DirectoryForCurrentRequest();
        snapshot = AccountingWorkspaceData.Read(directory);
        // Invoice-tax mode uses InvoiceTaxWorkbook for its table; any other mode uses
        // AccountingWorkspaceData.
        tax = (string)snapshot["mode"] == "invoice-tax";
        // Analytic view applies when mode is "analytic", or in invoice-tax mode when the query
        // asks for view=pivot; invoice-tax otherwise opens as a spreadsheet.
        analytic = (string)snapshot["mode"] == "analytic" || (tax && Request.QueryString["view"] == "pivot");
        table = tax ? InvoiceTaxWorkbook.Table(snapshot) : AccountingWorkspaceData.Table(snapshot);
        Title = (string)snapshot["title"] + " · Web App";
        HtmlForm form = new HtmlForm { ID = "workspace" };
        head.Controls.Add(new LiteralControl("<meta charset='utf-8'/><style>body{margin:0;font:13px Segoe UI;color:#253246}header{padding:8px;background:#eef3f8;display:flex;gap:7px;flex-wrap:wrap}main{padding:8px;overflow:auto}.tools{padding:6px;display:flex;gap:10px;flex-wrap:wrap}button,input[type=submit]{padding:5px 9px}</style>"));
        body.Controls.Add(form);
        form.Controls.Add(new LiteralControl("<header><strong>" + HttpUtility.HtmlEncode(Title) + "</strong>"));
        // In invoice-tax mode a link switches between the two views by changing the view query
        // value, which reruns OnInit with the other layout.
        if (tax) form.Controls.Add(new HyperLink { Text = analytic ? "Excel Tablosu" : "Gelişmiş Koşul / Pivot / Grafik", NavigateUrl = analytic ? "?view=sheet" : "?view=pivot" });
        if (analytic)
        {
            form.Controls.Add(Action("XLS", () => Export("xls")));
            form.Controls.Add(Action("XLSX", () => Export("xlsx")));
            form.Controls.Add(Action("PDF / Baskı Önizleme", () => Export("pdf")));
            form.Controls.Add(Action("HTML", () => Export("html")));
            form.Controls.Add(Action("Resim", () => Export("image")));
            // After saving, the startup script posts a message to the parent window, limited to
            // this page's own origin.
            form.Controls.Add(Action("ERP Pivot Düzenini Kaydet", () => { SavePivot(); ClientScript.RegisterStartupScript(GetType(), "save-erp", "parent.postMessage({type:\"quantum-accounting-save-layout\"},location.origin);", true); }));
            upload = new FileUpload { ID = "PivotUpload", ToolTip = "ERP Pivot XML Dosyası" };
            form.Controls.Add(upload);
            form.Controls.Add(Action("Pivot XML Aç", () =>
            {
                // Fails the postback when no file was chosen, before the layout is touched.
                if (!upload.HasFile) throw new InvalidOperationException("Pivot XML dosyası seçin.");
                // The uploaded XML goes through PurchaseLayout first, then is loaded, rebound and
                // saved as the new draft, so a reload keeps it.
                AccountingWorkspaceData.LoadPivot(pivot, PurchaseLayout(upload.FileBytes));
                pivot.DataBind();
                SavePivot();
            }));
            // Saves the current layout first so the downloaded file matches what is on screen;
            // Send then ends the response.
            form.Controls.Add(Action("Pivot XML İndir", () => { SavePivot(); Send(AccountingWorkspaceData.ReadLayout(Path.Combine(directory, "pivot-draft.xml")), "application/xml", "mizan-pivot.xml"); }));
        }
        else
        {
            // Downloads are built from a server-side copy of the open workbook, so client edits
            // must have synchronised before the click.
            form.Controls.Add(Action("Excel XLSX Kaydet", () => Send(sheet.SaveCopy(DocumentFormat.Xlsx), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", SheetFile("xlsx"))));
            form.Controls.Add(Action("Excel XLS Kaydet", () => Send(sheet.SaveCopy(DocumentFormat.Xls), "application/vnd.ms-excel", SheetFile("xls"))));
            form.Controls.Add(Action("PDF / Baskı Önizleme", () => Send(WorkbookPdf(), "application/pdf", SheetFile("pdf"))));
        }
        // Close asks the parent window to close the workspace; this literal also ends the header
        // and opens the main area.
        form.Controls.Add(new LiteralControl("<button type='button' onclick=\"parent.postMessage({type:'quantum-accounting-close'},location.origin)\">Kapat</button></header><main>"));
        if (!analytic)
        {
            sheet = new ASPxSpreadsheet
            {
                ID = "Workbook",
                ClientInstanceName = "AccountingWorkbook",
                Width = Unit.Percentage(100),
                Height = Unit.Pixel(760)
            };
            // The spreadsheet's own open and save commands are switched off, so the header buttons
            // and download query are the only ways out.
            sheet.Settings.Behavior.Open = DocumentCapability.Disabled;
            sheet.Settings.Behavior.Save = DocumentCapability.Disabled;
            sheet.Settings.Behavior.SaveAs = DocumentCapability.Disabled;
            // The client flag stays true while edits are unsynchronised and is cleared when
            // synchronisation ends, and then a quantum-sheet-synced event fires; Register below
            // receives these names.
            sheet.ClientSideEvents.DocumentChanged = "function(){window.quantumSheetPending=true;}";
            sheet.ClientSideEvents.BeginSynchronization = "function(){window.quantumSheetPending=true;}";
            sheet.ClientSideEvents.EndSynchronization = "function(){window.quantumSheetPending=false;window.dispatchEvent(new Event('quantum-sheet-synced'));}";
            // The document is keyed by the designer session value from Context.Items; the delegate
            // builds the workbook content from the snapshot and directory.
            sheet.Open(((string)Context.Items["QuantumDesignerSession"]), DocumentFormat.Xlsx, () => InvoiceTaxWorkbook.Create(snapshot, directory));
            form.Controls.Add(sheet);
        }
        if (analytic)
        {
        filter = new ASPxFilterControl { EnableCallBacks = false, ID = "Criteria", ClientInstanceName = "AccountingCriteria", Width = Unit.Percentage(100) };
        // Each table column becomes a filter column; decimal, int and DateTime get matching
        // editors, and every other type is edited as text.
        foreach (DataColumn column in table.Columns)
            filter.Columns.Add(new FilterControlColumn { PropertyName = column.ColumnName, DisplayName = Caption(column.ColumnName), ColumnType = column.DataType == typeof(decimal) ? FilterControlColumnType.Decimal : column.DataType == typeof(int) ? FilterControlColumnType.Integer : column.DataType == typeof(DateTime) ? FilterControlColumnType.DateTime : FilterControlColumnType.String });
        form.Controls.Add(filter);
        // Stores two forms of the filter: the DataSet-style expression that Bind puts in
        // DataView.RowFilter, and the criteria string that SavePivot writes into the draft.
        form.Controls.Add(Action("Koşulu Uygula", () => { if (!filter.IsFilterExpressionValid()) throw new InvalidOperationException("Rapor koşulu geçersiz."); filter.ApplyFilter(); ViewState["AppliedRowFilter"] = filter.GetFilterExpressionForDataSet(); ViewState["AppliedCriteria"] = filter.FilterExpression; Bind(); }));
        // Clearing resets both stored forms and the pivot's own criteria, so neither the view nor
        // the pivot keeps an old condition.
        form.Controls.Add(Action("Koşulu Temizle", () => { filter.ClearFilter(); ViewState["AppliedRowFilter"] = ""; ViewState["AppliedCriteria"] = ""; pivot.Filter.Criteria = null; Bind(); }));
        pivot = new ASPxPivotGrid { ID = "Pivot", ClientInstanceName = "AccountingPivot", Width = Unit.Percentage(100) };
        // Pivot state is not kept in cookies; layout comes only from the snapshot and the draft
        // file.
        pivot.SaveStateToCookies = false;
        pivot.OptionsData.DataProcessingEngine = PivotDataProcessingEngine.Optimized;
        foreach (DataColumn column in table.Columns)
        {
            // Every column starts in the filter area; row, column and data areas are assigned
            // below.
            var field = new PivotGridField { ID = "field" + column.ColumnName, FieldName = column.ColumnName, Caption = Caption(column.ColumnName), Area = PivotArea.FilterArea };
            PivotGridField fieldItem = field;
            if (column.DataType == typeof(decimal)) { fieldItem.CellFormat.FormatType = FormatType.Numeric; fieldItem.CellFormat.FormatString = "N2"; }
            // With legacyStyledTable every field summarises by Max; the later date, Durum and
            // distinct rules may replace that.
            if ((bool?)snapshot["legacyStyledTable"] == true) fieldItem.SummaryType = PivotSummaryType.Max;
            if (column.DataType == typeof(DateTime)) { fieldItem.SummaryType = PivotSummaryType.Max; fieldItem.CellFormat.FormatType = FormatType.DateTime; fieldItem.CellFormat.FormatString = "dd.MM.yyyy"; }
            if ((string)snapshot["worksheetName"] == "Stok Yaşlandırma") { if (column.ColumnName == "Durum") fieldItem.SummaryType = PivotSummaryType.Max; }
            // A purchaseSummaries entry of "distinct" for this column overrides any earlier
            // summary type with CountDistinct.
            if (snapshot["purchaseSummaries"] is JObject purchaseSummaries && (string)purchaseSummaries[column.ColumnName] == "distinct") fieldItem.SummaryType = PivotSummaryType.CountDistinct;
            pivot.Fields.Add(fieldItem);
        }
        int rowArea = 0;
        // Row fields come from snapshot rowFields, else a mode default; names with no matching
        // field are skipped and do not use an index, so ["KebirKodu","X","HesapAdi"] gives indices
        // 0 and 1.
        foreach (string name in snapshot["rowFields"] is JArray fields ? fields.Select(x => x.ToString()).ToArray() : tax ? ["Cari"] : ["KebirKodu", "HesapKodu", "HesapAdi"])
            if (pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == name) is { } row) { row.Area = PivotArea.RowArea; row.AreaIndex = rowArea++; }
        // The column-area field is analyticColumn from the snapshot, or "Ay" when it is absent.
        if (pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == ((string)snapshot["analyticColumn"] ?? "Ay")) is { } analyticField) analyticField.Area = PivotArea.ColumnArea;
        int measureIndex = 0;
        // Measures come from dataFields, or Net and Kdv for invoice-tax, or Borc and Alacak
        // otherwise; their AreaIndex continues in measureIndex, which the computed fields then
        // extend.
        foreach (string name in snapshot["dataFields"] is JArray measures ? measures.Select(x => x.ToString()).ToArray() : tax ? ["Net", "Kdv"] : ["Borc", "Alacak"])
        {
            PivotGridField measure = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == name);
            measure.Area = PivotArea.DataArea; measure.AreaIndex = measureIndex++;
        }
        // Balance fields are pivot expressions over the summed difference: with Borc 150 and
        // Alacak 200, Bakiye is -50, Borc Bakiyesi 0 and Alacak Bakiyesi 50.
        string[] computedNames = ["Bakiye", "Borc Bakiyesi", "Alacak Bakiyesi"];
        string[] computedExpressions = ["Sum([Borc]-[Alacak])", "Iif(Sum([Borc]-[Alacak])>0,Sum([Borc]-[Alacak]),0)", "Iif(Sum([Borc]-[Alacak])>0,0,-Sum([Borc]-[Alacak]))"];
        // The loop bound is zero in invoice-tax mode, so the balance fields exist only for the
        // ledger table.
        for (int i = 0; i < (tax ? 0 : computedNames.Length); i++)
        {
            var field = new PivotGridField { ID = i == 0 ? "field" : "field" + i, FieldName = computedNames[i], Caption = computedNames[i], Area = PivotArea.DataArea, AreaIndex = measureIndex++, DataBinding = new ExpressionDataBinding { Expression = computedExpressions[i] } };
            field.CellFormat.FormatType = FormatType.Numeric;
            field.CellFormat.FormatString = "N2";
            pivot.Fields.Add(field);
        }
        if ((string)snapshot["worksheetName"] == "Stok Yaşlandırma")
        {
            pivot.OptionsView.HorizontalScrollBarMode = DevExpress.Web.ScrollBarMode.Auto;
            // Stok Adı gets 260 px, Brm 70, Durum 350 and every other field 150.
            foreach (PivotGridField pivotField in pivot.Fields)
                pivotField.Width = pivotField.FieldName == "Stok Adı" ? 260 : pivotField.FieldName == "Brm" ? 70 : pivotField.FieldName == "Durum" ? 350 : 150;
        }
        pivot.DataSource = table.DefaultView;
        pivot.DataBind();
        // Order matters: the snapshot webLayout replaces the default areas, then an existing draft
        // file replaces both.
        ApplyWebLayout();
        string draftPath = Path.Combine(directory, "pivot-draft.xml");
        if (File.Exists(draftPath)) AccountingWorkspaceData.LoadPivot(pivot, PurchaseLayout(AccountingWorkspaceData.ReadLayout(draftPath)));
        // Captured after the draft loads, so these are the draft's filter settings; OnLoad writes
        // them back on the first request.
        restoredCriteria = pivot.Filter.Criteria;
        restoredFilterEnabled = pivot.Filter.Enabled;
        // Expression fields loaded from a layout without a cell format get the same N2 format as
        // the built-in balances.
        foreach (PivotGridField measure in pivot.Fields)
            if (measure.DataBinding is ExpressionDataBinding && measure.CellFormat.FormatType == FormatType.None) { measure.CellFormat.FormatType = FormatType.Numeric; measure.CellFormat.FormatString = "N2"; }
        // With purchaseSummaries, Custom summaries from a loaded layout become CountDistinct, in
        // line with the XML rewrite in PurchaseLayout.
        if (snapshot["purchaseSummaries"] is JObject)
            foreach (PivotGridField measure in pivot.Fields)
                if (measure.SummaryType == PivotSummaryType.Custom) measure.SummaryType = PivotSummaryType.CountDistinct;
        // Repeats the Stok Yaşlandırma date and Durum rules after the draft load, since a loaded
        // layout can replace summary types and formats.
        if ((string)snapshot["worksheetName"] == "Stok Yaşlandırma")
            foreach (PivotGridField field in pivot.Fields)
                if (table.Columns[field.FieldName]?.DataType == typeof(DateTime)) { field.SummaryType = PivotSummaryType.Max; field.CellFormat.FormatType = FormatType.DateTime; field.CellFormat.FormatString = "dd.MM.yyyy"; }
                else if (field.FieldName == "Durum") field.SummaryType = PivotSummaryType.Max;
        selectedCells = new HiddenField { ID = "SelectedCells" };
        form.Controls.Add(selectedCells);
        // A click stores "row,col" in SelectedCells; Ctrl+click toggles that cell within the list,
        // a plain click replaces the list, and then RefreshChart is clicked to post back.
        pivot.ClientSideEvents.CellClick = "function(s,e){var h=document.getElementById('SelectedCells'),v=e.RowIndex+','+e.ColumnIndex,all=h.value?h.value.split(';'):[];if(!e.htmlEvent||!e.htmlEvent.ctrlKey)all=[];var i=all.indexOf(v);if(i>=0)all.splice(i,1);else all.push(v);h.value=all.join(';');document.getElementById('RefreshChart').click();}";
        pivot.CustomChartDataSourceRows += (sender, args) =>
        {
            // The handler runs when the chart reads the pivot; it reads the checkbox state at that
            // time, so creating selectionOnly later in OnInit is fine.
            if (!selectionOnly.Checked) return;
            // Keeps only chart rows whose pivot cell is in the stored list; an empty list splits
            // to one empty entry, so no row is kept.
            string[] selections = (selectedCells.Value ?? "").Split(';');
            foreach (PivotChartDataSourceRow row in args.Rows.ToArray())
                if (!selections.Contains(row.CellInfo.RowIndex + "," + row.CellInfo.ColumnIndex)) args.Rows.Remove(row);
        };
        form.Controls.Add(pivot);
        form.Controls.Add(new LiteralControl("<div class='tools'>Grafik Türü "));
        chartType = new DropDownList { ID = "ChartType", AutoPostBack = true };
        // Lists every ViewType name; the first one is selected until the user picks another.
        foreach (string type in Enum.GetNames(typeof(ViewType))) chartType.Items.Add(type);
        form.Controls.Add(chartType);
        rowsAsSeries = new CheckBox { ID = "RowsAsSeries", Text = "Satırları Grafikte Seri Olarak Göster", AutoPostBack = true };
        // Selection-only charting is on by default except in invoice-tax mode.
        selectionOnly = new CheckBox { ID = "SelectionOnly", Text = "Sadece Seçilenleri Grafikte Göster", AutoPostBack = true, Checked = !tax };
        rowTotals = new CheckBox { ID = "RowTotals", Text = "Satır Toplamlarını Grafikte Göster", AutoPostBack = true, Checked = true };
        columnTotals = new CheckBox { ID = "ColumnTotals", Text = "Sütun Toplamlarını Grafikte Göster", AutoPostBack = true, Checked = true };
        form.Controls.Add(rowsAsSeries);
        form.Controls.Add(selectionOnly);
        // The ID lets the pivot's client click handler find and press this button.
        Button refreshChart = Action("Grafiği Güncelle", () => Bind());
        refreshChart.ID = "RefreshChart";
        form.Controls.Add(refreshChart);
        form.Controls.Add(rowTotals); form.Controls.Add(columnTotals);
        form.Controls.Add(new LiteralControl("<button type='button' onclick=\"AccountingChart.Print()\">Grafik Yazdır</button>"));
        form.Controls.Add(new LiteralControl("<button type='button' onclick=\"AccountingChart.SaveToDisk('pdf')\">Grafik PDF</button>"));
        form.Controls.Add(new LiteralControl("</div>"));
        // The client instance name matches the print and PDF buttons above, which call the chart's
        // client API.
        chart = new DevExpress.XtraCharts.Web.WebChartControl { ID = "Chart", ClientInstanceName = "AccountingChart", EnableClientSideAPI = true, Width = Unit.Pixel(1100), Height = Unit.Pixel(420) };
        form.Controls.Add(chart);
        }
        form.Controls.Add(new LiteralControl("</main>"));
        // Passes the form ID plus the pending flag and sync event names used by the spreadsheet
        // client events above.
        SpreadsheetGatewayClient.Register(this, "workspace", "quantumSheetPending", "quantum-sheet-synced", null);
    }

    /// <summary>
    /// With purchaseSummaries present, checks the layout XML with PivotXmlPolicy, then sets each
    /// element whose name attribute is SummaryType and whose value is Custom to CountDistinct;
    /// without it, the bytes are returned as given.
    /// </summary>
    private byte[] PurchaseLayout(byte[] bytes)
    {
        if (!(snapshot["purchaseSummaries"] is JObject)) return bytes;
        Quantum.Shared.PivotXmlPolicy.Validate(bytes);
        using MemoryStream input = new MemoryStream(bytes);
        System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(input);
        foreach (System.Xml.Linq.XElement value in document.Descendants().Where(x => (string)x.Attribute("name") == "SummaryType" && x.Value == "Custom"))
            value.Value = "CountDistinct";
        using MemoryStream output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Does nothing without a webLayout object; otherwise rows, columns, data, filters and
    /// descending must be present as arrays or objects, while excluded may be absent.
    /// </summary>
    private void ApplyWebLayout()
    {
        if (!(snapshot["webLayout"] is JObject layout)) return;
        // Varsayılan pivot alanlarını önce kapat; sonra kaydedilmiş ERP düzenini
        // alan alan geri kur. Böylece eski seçimden kalan alan kalmaz.
        foreach (PivotGridField field in pivot.Fields) field.Area = PivotArea.FilterArea;
        string[] names = ["rows", "columns", "data"];
        PivotArea[] areas = [PivotArea.RowArea, PivotArea.ColumnArea, PivotArea.DataArea];
        // Each name in rows, columns and data goes to the matching area in listed order; an
        // unknown name throws and stops the page.
        for (int area = 0; area < names.Length; area++)
        {
            int order = 0;
            foreach (JToken value in (JArray)layout[names[area]])
            {
                PivotGridField field = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == FieldName(value.ToString()))
                    ?? throw new InvalidOperationException("Pivot alanı bulunamadı: " + value);
                field.Area = areas[area];
                field.AreaIndex = order++;
            }
        }
        // Filter keys become include lists of typed values; keys go through FieldName, but values
        // are converted with the raw key.
        foreach (KeyValuePair<string, JToken> pair in (JObject)layout["filters"])
        {
            PivotGridField field = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == FieldName(pair.Key))
                ?? throw new InvalidOperationException("Pivot filtre alanı bulunamadı.");
            field.FilterValues.FilterType = PivotFilterType.Included;
            PivotGridFieldFilterValues filterValues = field.FilterValues;
            JArray values = (JArray)pair.Value;
            filterValues.ValuesIncluded = values.Select(v => FieldValue(pair.Key, v.ToString())).ToArray();
        }
        if (layout["excluded"] is JObject)
            foreach (KeyValuePair<string, JToken> pair in (JObject)layout["excluded"])
            {
                PivotGridField field = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == FieldName(pair.Key))
                    ?? throw new InvalidOperationException("Pivot filtre alanı bulunamadı.");
                field.FilterValues.FilterType = PivotFilterType.Excluded;
                PivotGridFieldFilterValues filterValues = field.FilterValues;
                JArray values = (JArray)pair.Value;
                filterValues.ValuesExcluded = values.Select(v => FieldValue(pair.Key, v.ToString())).ToArray();
            }
        // Sort entries for unknown fields are skipped, unlike area and filter entries, which
        // throw.
        foreach (KeyValuePair<string, JToken> pair in (JObject)layout["descending"])
            if (pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == FieldName(pair.Key)) is { } field)
                field.SortOrder = (bool)pair.Value ? PivotSortOrder.Descending : PivotSortOrder.Ascending;
    }

    /// <summary>
    /// Maps layout names without spaces to the spaced computed field names; any other name passes
    /// through unchanged.
    /// </summary>
    private static string FieldName(string name) => name == "BorcBakiyesi" ? "Borc Bakiyesi" : name == "AlacakBakiyesi" ? "Alacak Bakiyesi" : name;
    /// <summary>
    /// Empty text becomes DBNull; text for a table column is converted to that column's type with
    /// invariant culture, so "12.50" for a decimal column gives 12.50; an unknown column keeps the
    /// string.
    /// </summary>
    private object FieldValue(string field, string value)
    {
        if (string.IsNullOrEmpty(value)) return DBNull.Value;
        DataColumn column = table.Columns[field];
        return column == null ? value : Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// In invoice-tax mode the title comes from the snapshot columns entry whose field matches;
    /// otherwise, or when none matches, a few ledger names get Turkish captions and the rest keep
    /// their name.
    /// </summary>
    private string Caption(string name)
    {
        if (tax)
        {
            JToken column = ((JArray)snapshot["columns"]).FirstOrDefault(c => (string)c["field"] == name);
            if (column != null) return (string)column["title"];
        }
        return name switch { "Borc" => "Borç", "HesapAdi" => "Hesap Adı", "HesapKodu" => "Hesap Kodu", "KebirKodu" => "Kebir Kodu", _ => name };
    }

    /// <summary>
    /// Applies the stored row filter to the shared view, rebinds the pivot, then rebuilds the chart
    /// with the chosen view type and total options.
    /// </summary>
    private void Bind()
    {
        DataView view = table.DefaultView;
        // A missing stored filter counts as no filter.
        view.RowFilter = (string)ViewState["AppliedRowFilter"] ?? "";
        pivot.DataBind();
        chart.DataSource = pivot;
        // The dropdown holds ViewType names, so parsing its value gives the chart type.
        chart.SeriesTemplate.ChangeView((ViewType)Enum.Parse(typeof(ViewType), chartType.SelectedValue));
        chart.SeriesTemplate.ArgumentScaleType = ScaleType.Qualitative;
        // When checked, the chart reads pivot rows as series instead of columns.
        chart.PivotGridDataSourceOptions.RetrieveDataByColumns = !rowsAsSeries.Checked;
        pivot.OptionsChartDataSource.ProvideRowGrandTotals = rowTotals.Checked;
        pivot.OptionsChartDataSource.ProvideColumnGrandTotals = columnTotals.Checked;
        chart.DataBind();
    }
    /// <summary>
    /// On the first GET the draft's filter is put back on the pivot and the filter panel is shown.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (analytic && !IsPostBack && !ReferenceEquals(restoredCriteria, null))
        {
            pivot.OptionsFilter.FilterPanelMode = DevExpress.Web.ASPxPivotGrid.FilterPanelMode.Filter;
            pivot.Filter.Criteria = restoredCriteria;
            pivot.Filter.Enabled = restoredFilterEnabled;
        }
        // Binding here supports download requests; the button handlers that run later bind again,
        // and OnPreRender binds once more.
        if (analytic) Bind();
        string download = Request.QueryString["download"];
        if (!string.IsNullOrEmpty(download))
        {
            // Only these five formats are allowed; in spreadsheet mode html and image reach the
            // last branch and throw.
            if (!new[] { "xls", "xlsx", "pdf", "html", "image" }.Contains(download)) throw new InvalidOperationException("Çıktı türü geçersiz.");
            if (analytic) Export(download);
            else if (download == "pdf") Send(WorkbookPdf(), "application/pdf", SheetFile("pdf"));
            else if (download == "xls" || download == "xlsx") Send(sheet.SaveCopy(download == "xls" ? DocumentFormat.Xls : DocumentFormat.Xlsx), "application/vnd.ms-excel", SheetFile(download));
            else throw new InvalidOperationException("Bu çıktı türü Excel raporu için desteklenmiyor.");
        }
    }

    private string SheetFile(string extension)
    {
        // Picks the download name by mode: muavin outside invoice-tax, then fatura-dokumu,
        // indirilecek-kdv-resmi or fatura-vergi-raporu; with legacyStyledTable, "xlsx" gives
        // fatura-dokumu.xlsx.
        string baseName = !tax ? "muavin" : (bool?)snapshot["legacyStyledTable"] == true ? "fatura-dokumu" : (bool?)snapshot["official"] == true ? "indirilecek-kdv-resmi" : "fatura-vergi-raporu";
        return baseName + "." + extension;
    }

    /// <summary>
    /// Writes the layout built by PivotXmlAdapter from the pivot and the applied criteria to
    /// pivot-draft.xml, the file OnInit loads on the next request.
    /// </summary>
    private void SavePivot()
    {
        using (MemoryStream stream = new())
        {
            new XmlXtraSerializer().SerializeObject(pivot, stream, "PivotGrid", PivotGridWebOptionsLayout.FullLayout);
            byte[] layout = PivotXmlAdapter.WindowsLayout(pivot, (string)ViewState["AppliedCriteria"]);
            AccountingWorkspaceData.WriteLayout(Path.Combine(directory, "pivot-draft.xml"), layout);
        }
    }

    /// <summary>
    /// Binding after the postback events lets the chart reflect checkbox, dropdown and filter
    /// changes made in this request.
    /// </summary>
    protected override void OnPreRender(EventArgs e)
    {
        if (analytic) Bind();
        base.OnPreRender(e);
    }

    /// <summary>
    /// Binds and saves first so the export and the draft match the current filter; the exporter
    /// finds the grid by its "Pivot" ID.
    /// </summary>
    private void Export(string format)
    {
        Bind();
        SavePivot();
        ASPxPivotGridExporter exporter = new ASPxPivotGridExporter { ID = "Exporter", ASPxPivotGridID = "Pivot" };
        Form.Controls.Add(exporter);
        if (format == "xls" || format == "xlsx") QuantumExcelExportStyle.Configure(exporter);
        using MemoryStream stream = new MemoryStream();
        switch (format)
        {
            case "xls": exporter.ExportToXls(stream); break;
            case "xlsx": exporter.ExportToXlsx(stream); break;
            // PDF goes through XLSX: each sheet is set to landscape, fitted to one page wide, with
            // height left to as many pages as needed.
            case "pdf":
                using (MemoryStream xlsx = new MemoryStream())
                {
                    exporter.ExportToXlsx(xlsx);
                    using DevExpress.Spreadsheet.Workbook workbook = new DevExpress.Spreadsheet.Workbook();
                    workbook.LoadDocument(xlsx.ToArray(), DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                    foreach (DevExpress.Spreadsheet.Worksheet sheet in workbook.Worksheets)
                    {
                        sheet.ActiveView.Orientation = DevExpress.Spreadsheet.PageOrientation.Landscape;
                        sheet.PrintOptions.FitToPage = true;
                        sheet.PrintOptions.FitToWidth = 1;
                        sheet.PrintOptions.FitToHeight = 0;
                    }
                    workbook.ExportToPdf(stream);
                }
                break;
            case "html": exporter.ExportToHtml(stream); break;
            default: exporter.ExportToImage(stream); break;
        }
        // Files are named mizan plus the format, and image is saved as png.
        Send(stream.ToArray(), format == "pdf" ? "application/pdf" : format == "html" ? "text/html" : format == "image" ? "image/png" : "application/vnd.ms-excel", "mizan." + (format == "image" ? "png" : format));
    }


    /// <summary>
    /// Exports the server-side document, which holds client edits once they have synchronised.
    /// </summary>
    private byte[] WorkbookPdf()
    {
        using MemoryStream stream = new MemoryStream();
        sheet.Document.ExportToPdf(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Replaces any buffered output with the file as an attachment; Response.End stops the request,
    /// so nothing after Send runs.
    /// </summary>
    private void Send(byte[] bytes, string type, string name)
    {
        Response.Clear();
        Response.ContentType = type;
        Response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
        Response.BinaryWrite(bytes);
        Response.End();
    }
}
