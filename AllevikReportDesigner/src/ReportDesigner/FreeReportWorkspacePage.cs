/*
 * Builds an ASP.NET page that opens a saved report snapshot from the current request's directory
 * and shows it in one of four DevExpress views: a grid (type 1), a pivot grid (type 2), a
 * dashboard (type 3) or a mail-merge spreadsheet (type 4). OnInit reads snapshot.json and
 * report-data.json, builds the header, status area, optional filter editor, the chosen view and
 * the footer, and registers every command button through Action. Export buttons do a normal
 * postback and stream a file back through Send. Other commands run through the Commands callback,
 * which looks up the button ID in the shared commands map. Filter text, layout drafts and
 * revisions are kept as files in the request directory so that later requests see them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using DevExpress.DashboardCommon;
using DevExpress.XtraGrid;
using DevExpress.Spreadsheet;
using DevExpress.Web;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.Web.ASPxSpreadsheet;
using DevExpress.XtraPivotGrid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.ReportRuntime;
using PivotGridField = DevExpress.Web.ASPxPivotGrid.PivotGridField;

namespace Quantum.ReportDesigner
{
    /// <summary>
    /// One instance serves one request. The `mode` and `editable` values read in OnInit decide
    /// which view field is non-null, so later methods branch on `mode` before touching grid, pivot
    /// or sheet.
    /// </summary>
    public class FreeReportWorkspacePage : Page
    {
        /// <summary>
        /// `info` holds the parsed snapshot.json, and `data` is the snapshot rendered to a DataSet
        /// whose first table feeds every view.
        /// </summary>
        string directory; JObject info; DataSet data;
        ASPxGridView grid; ASPxPivotGrid pivot; ASPxSpreadsheet sheet; ASPxFilterControl filter;
        /// <summary>
        /// `mode` is the report type from snapshot.json (1 grid, 2 pivot, 3 dashboard, 4 sheet),
        /// and `editable` decides whether the save button exists and whether Stage may write.
        /// </summary>
        int mode; bool editable;
        System.Web.UI.WebControls.Literal status;
        /// <summary>
        /// Maps each generated button ID to its handler so the Commands callback can run the same
        /// action a button postback would run.
        /// </summary>
        readonly Dictionary<string, Action> commands = new Dictionary<string, Action>();
        readonly List<System.Web.UI.WebControls.Button> buttons = new List<System.Web.UI.WebControls.Button>();
        /// <summary>
        /// Set only by Stage after a draft is written. The callback then answers "stage" instead of
        /// "refresh", which makes the client call quantumFreeCommit.
        /// </summary>
        bool staged;
        /// <summary>
        /// Creates a button whose ID ("Action0", "Action1", …) comes from the current command
        /// count, so IDs are unique only while commands are added in the same order on every
        /// request. On a click, any exception is passed to GatewayModule.RecordError and a fixed
        /// message is shown in the status literal in its place.
        /// </summary>
        System.Web.UI.WebControls.Button Action(string caption, Action run)
        {
            var b = new System.Web.UI.WebControls.Button { Text = caption, ID = "Action" + commands.Count };
            commands.Add(b.ID, run); buttons.Add(b);
            b.Click += delegate {
                try { run(); }
                catch (Exception e) { GatewayModule.RecordError(e); status.Text = HttpUtility.HtmlEncode("İşlem tamamlanamadı. Tasarım, filtre ve veri alanlarını kontrol edin."); }
            };
            return b;
        }
        /// <summary>
        /// Everything is rebuilt on each request, including postbacks, so the control tree and the
        /// button IDs match what the client posted.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            directory = GatewayModule.DirectoryForCurrentRequest();
            info = JObject.Parse(File.ReadAllText(Path.Combine(directory, "snapshot.json")));
            // A missing or non-numeric "type" or "editable" entry makes these casts throw before
            // any control is built.
            mode = (int)info["type"];
            editable = (bool)info["editable"];
            var snapshot = JsonConvert.DeserializeObject<Snapshot>(File.ReadAllText(Path.Combine(directory, "report-data.json")));
            data = ReportSnapshotRenderer.Data(snapshot);

            var html = new HtmlGenericControl("html"); var head = new HtmlHead(); var body = new HtmlGenericControl("body");
            var form = new HtmlForm { ID = "report" }; Controls.Add(html); html.Controls.Add(head); html.Controls.Add(body); body.Controls.Add(form);
            // The flex-column layout keeps the header and footer at their natural height while
            // main takes the remaining height and scrolls.
            head.Controls.Add(new LiteralControl("<meta charset='utf-8'><style>html,body{height:100%;margin:0;font:13px Segoe UI}form{height:100%;display:flex;flex-direction:column}header,footer{display:flex;gap:8px;padding:6px;background:#eef3f8;align-items:center;flex-wrap:wrap;flex-shrink:0}header strong{margin-right:auto}main{overflow:auto;padding:4px;flex:1;min-height:0}footer{justify-content:flex-end}.quantumFormButtons{display:flex;gap:8px;flex-wrap:nowrap}#status{color:#a12525;padding:4px}button,input[type=submit]{padding:5px 10px}</style>"));
            form.Controls.Add(new LiteralControl("<header><strong>" + HttpUtility.HtmlEncode((string)info["name"]) + "</strong>"));
            // Dashboard reports get no export buttons here. Type 4 omits the html format.
            if (mode != 3)
            {
                string[] formats = mode == 4 ? new[] { "xlsx", "xls", "pdf", "print" } : new[] { "xlsx", "xls", "pdf", "html", "print" };
                foreach (string format in formats)
                {
                    string kind = format;
                    // The print button runs the same export as PDF and differs only by its
                    // data-free-print attribute.
                    var export = Action(format == "print" ? "Yazdır" : format.ToUpperInvariant(), delegate { Export(kind == "print" ? "pdf" : kind); });
                    // The data-free-export attribute makes OnPreRender leave these buttons as
                    // plain postback buttons, so the file response from Send reaches the browser
                    // directly.
                    export.Attributes["data-free-export"] = "true"; if (format == "print") export.Attributes["data-free-print"] = "true";
                    form.Controls.Add(export);
                }
            }
            if (mode == 4)
            {
                var merge = Action("Rapor Oluştur (Mail Merge)", Merge); merge.Attributes["data-free-export"] = "true"; form.Controls.Add(merge);
            }
            form.Controls.Add(new LiteralControl("</header><div id='status' role='alert'>"));
            status = new System.Web.UI.WebControls.Literal(); form.Controls.Add(status);
            form.Controls.Add(new LiteralControl("</div><main>"));
            // The condition editor exists only for grid and pivot. Its expression is saved to
            // free-filter.txt and Bind turns it into a DataView RowFilter on every load.
            if (mode == 1 || mode == 2)
            {
                filter = new ASPxFilterControl { ID = "Criteria", ClientInstanceName = "FreeReportCriteria", EnableCallBacks = false, Width = System.Web.UI.WebControls.Unit.Percentage(100) };
                // Column type choice, traced: a DateTime column gives DateTime, and an Int32
                // column gives Integer (TypeCode 9 is at most UInt64's 12). Double (14) is numeric
                // but above 12, so it gives Decimal. A bool or string column is not numeric and
                // gives String.
                foreach (DataColumn col in data.Tables[0].Columns) filter.Columns.Add(new FilterControlColumn
                {
                    PropertyName = col.ColumnName,
                    DisplayName = BrivoVel.Shared.DashboardXmlPolicy.Caption(col.ColumnName),
                    ColumnType = col.DataType == typeof(DateTime) ? FilterControlColumnType.DateTime : Numeric(col) && Type.GetTypeCode(col.DataType) <= TypeCode.UInt64 ? FilterControlColumnType.Integer : Numeric(col) ? FilterControlColumnType.Decimal : FilterControlColumnType.String
                });
                form.Controls.Add(filter); form.Controls.Add(Action("Koşulu Uygula", delegate {
                    // An invalid expression throws, so Action's catch shows the status message and
                    // nothing is written.
                    if (!filter.IsFilterExpressionValid()) throw new InvalidOperationException();
                    filter.ApplyFilter(); File.WriteAllText(Path.Combine(directory, "free-filter.txt"), filter.GetFilterExpressionForDataSet()); Bind();
                }));
                // Writing an empty string, rather than deleting the file, makes Bind apply an
                // empty RowFilter, which shows all rows.
                form.Controls.Add(Action("Koşulu Temizle", delegate { filter.ClearFilter(); File.WriteAllText(Path.Combine(directory, "free-filter.txt"), ""); Bind(); }));
            }
            if (mode == 1) CreateGrid(form);
            else if (mode == 2) CreatePivot(form);
            else if (mode == 3) CreateDashboard(form);
            else if (mode == 4) CreateSheet(form);
            else throw new HttpException(400, "Rapor türü geçersiz.");

            form.Controls.Add(new LiteralControl("</main><footer><div class='quantumFormButtons'>"));
            // The save button exists only when the snapshot is editable, and Stage also rejects a
            // non-editable page with 403.
            if (editable) form.Controls.Add(Action("Kaydet", Stage));
            form.Controls.Add(new LiteralControl("<button type='button' onclick=\"parent.postMessage({type:'quantum-free-close'},location.origin)\">Kapat</button></div></footer>"));
            var commandBridge = new ASPxCallback { ID = "Commands", ClientInstanceName = "FreeReportCommands" };
            commandBridge.Callback += delegate(object sender, CallbackEventArgs args) {
                // The parameter must be a known button ID. An unknown ID raises 400 inside the try
                // and reaches the client as an "error:" result like any other failure.
                try { Action run; if (!commands.TryGetValue(args.Parameter, out run)) throw new HttpException(400, "Command required."); run(); args.Result = staged ? "stage" : "refresh"; }
                catch (Exception exception) { GatewayModule.RecordError(exception); args.Result = "error:İşlem tamamlanamadı. Tasarım, filtre ve veri alanlarını kontrol edin."; }
            };
            // Client side: "stage" commits, a result starting with "error:" shows the text after
            // those six characters in the status div, and anything else reloads whichever of the
            // grid or pivot exists on the page.
            commandBridge.ClientSideEvents.CallbackComplete = "function(s,e){quantumFreeProgress(false);if(e.result==='stage')quantumFreeCommit();else if(e.result.indexOf('error:')===0)document.getElementById('status').textContent=e.result.slice(6);else if(window.FreeReportGrid)FreeReportGrid.Refresh();else if(window.FreeReportPivot)FreeReportPivot.PerformCallback();}";
            commandBridge.ClientSideEvents.CallbackError = "function(){quantumFreeProgress(false);}";
            form.Controls.Add(commandBridge);
            ClientScript.RegisterClientScriptInclude("report-operations", "/free-report-runtime.js?v=20261110");
            ClientScript.RegisterClientScriptInclude("form-actions", "/quantum-form-actions.js");
            head.Controls.Add(new LiteralControl("<link rel='stylesheet' href='/quantum-form-actions.css'>"));
        }
        /// <summary>
        /// Runs after all buttons exist. Each command button that is not an export gets a client
        /// click that returns false, which cancels the postback and routes the command through the
        /// Commands callback instead.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            foreach (System.Web.UI.WebControls.Button button in buttons)
                if (button.Attributes["data-free-export"] == null)
                    button.OnClientClick = mode == 3
                        ? "quantumFreeProgress(true);Promise.resolve(Dashboard.GetDashboardControl().findExtension('saveDashboard').saveDashboard()).then(quantumFreeCommit).catch(function(){quantumFreeProgress(false);});return false;"
                        : "quantumFreeProgress(true);FreeReportCommands.PerformCallback('" + button.ID + "');return false;";
            base.OnPreRender(e);
        }
        /// <summary>
        /// Adds one text column per data column, with numeric columns shown with two decimals. A
        /// stored layout is applied before the first Bind so that its sort, group and filter
        /// settings take part in that bind.
        /// </summary>
        void CreateGrid(Control form)
        {
            grid = new ASPxGridView { ID = "Grid", ClientInstanceName = "FreeReportGrid", AutoGenerateColumns = false, Width = System.Web.UI.WebControls.Unit.Percentage(100) };
            grid.Settings.ShowFilterRow = true; grid.Settings.ShowGroupPanel = true; grid.Settings.ShowFooter = false;
            grid.SettingsBehavior.AllowSelectByRowClick = true;
            grid.SettingsPager.PageSize = 100; grid.Settings.HorizontalScrollBarMode = ScrollBarMode.Auto; grid.Settings.VerticalScrollBarMode = ScrollBarMode.Auto;
            grid.ClientSideEvents.BeginCallback = "function(){quantumFreeProgress(true);}";
            grid.ClientSideEvents.EndCallback = "function(){quantumFreeProgress(false);}";
            grid.ClientSideEvents.CallbackError = "function(){quantumFreeProgress(false);}";
            // For the listed field names, each cell gets a data-quantum-status attribute holding
            // JSON such as {"field":"hidden","value":true} for client scripts to read.
            grid.HtmlDataCellPrepared += delegate (object sender, ASPxGridViewTableDataCellEventArgs e) {
                string field = e.DataColumn.FieldName;
                if (new[] { "GizliBelge", "hidden", "Muhasebelesti", "MuhasebeLesti", "MuhasebelestiFis", "accounted", "FaturaModulu" }.Contains(field))
                    e.Cell.Attributes["data-quantum-status"] = JsonConvert.SerializeObject(new { field, value = e.CellValue });
            };
            foreach (DataColumn column in data.Tables[0].Columns)
            {
                var gridColumn = new GridViewDataTextColumn { FieldName = column.ColumnName, Caption = BrivoVel.Shared.DashboardXmlPolicy.Caption(column.ColumnName), Width = System.Web.UI.WebControls.Unit.Pixel(150) };
                if (Numeric(column)) gridColumn.PropertiesTextEdit.DisplayFormatString = "N2";
                grid.Columns.Add(gridColumn);
            }
            byte[] layout = Layout(); if (layout.Length > 0) LoadGrid(layout);
            form.Controls.Add(grid); Bind();
        }
        /// <summary>
        /// Accepts two layout formats. Text that starts with "WEBGRID:" is a DevExpress client
        /// layout whose remaining text, after those eight characters, is loaded as is. Anything
        /// else is parsed as XML and matched to existing columns by field name.
        /// </summary>
        void LoadGrid(byte[] bytes)
        {
            string text = Encoding.UTF8.GetString(bytes);
            if (text.StartsWith("WEBGRID:", StringComparison.Ordinal)) { grid.LoadClientLayout(text.Substring(8)); return; }
            XDocument document;
            // DTDs are rejected, no external resources are resolved, and a document longer than
            // 5,000,000 characters fails to load.
            using (var reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 }))
                document = XDocument.Load(reader);
            var columns = document.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "Columns");
            // An XML layout without an element whose name attribute is "Columns" throws, and the
            // user sees the status message.
            if (columns == null) throw new InvalidOperationException("ERP liste sütunları okunamadı.");
            foreach (var item in columns.Elements())
            {
                // Reads the text of the item's child element whose name attribute matches, or null
                // when there is none. TryParse then treats null as "no setting".
                Func<string, string> value = name => {
                    var child = item.Elements().FirstOrDefault(x => (string)x.Attribute("name") == name);
                    return child == null ? null : child.Value;
                };
                var field = value("FieldName");
                var column = grid.Columns.OfType<GridViewDataColumn>().FirstOrDefault(c => c.FieldName == field);
                // Layout entries for fields the snapshot no longer has are skipped.
                if (column == null) continue;
                int number;
                // A negative VisibleIndex hides the column. A value of 0 or more shows it at that
                // position.
                if (int.TryParse(value("VisibleIndex"), out number)) { column.Visible = number >= 0; if (number >= 0) column.VisibleIndex = number; }
                // Widths below 25 are raised to 25 pixels, so a stored width of 10 becomes 25px
                // and one of 200 stays 200px.
                if (int.TryParse(value("Width"), out number)) column.Width = System.Web.UI.WebControls.Unit.Pixel(Math.Max(25, number));
                var caption = value("Caption"); if (!string.IsNullOrEmpty(caption)) column.Caption = BrivoVel.Shared.DashboardXmlPolicy.Caption(caption);
                if (int.TryParse(value("GroupIndex"), out number) && number >= 0) column.GroupIndex = number;
                if (int.TryParse(value("SortIndex"), out number)) column.SortIndex = number;
                DevExpress.Data.ColumnSortOrder order;
                if (Enum.TryParse(value("SortOrder"), out order)) column.SortOrder = order;
                var summaryRoot = item.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "SummaryItem");
                if (summaryRoot != null)
                {
                    var typeNode = summaryRoot.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "SummaryType");
                    DevExpress.Data.SummaryItemType type;
                    // Only a summary type that parses and is not None adds a total summary,
                    // formatted with two decimals.
                    if (typeNode != null && Enum.TryParse(typeNode.Value, out type) && type != DevExpress.Data.SummaryItemType.None)
                        grid.TotalSummary.Add(new ASPxSummaryItem { FieldName = field, SummaryType = type, DisplayFormat = "{0:N2}" });
                }
            }
            var filter = document.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "ActiveFilterString");
            if (filter != null) grid.FilterExpression = filter.Value;
            // The footer row is shown only when at least one total summary was added.
            grid.Settings.ShowFooter = grid.TotalSummary.Count > 0;
        }
        /// <summary>
        /// Numeric columns start in the data area and others in the filter area, with IDs field0,
        /// field1, … A stored layout may then move them. Captions are converted after loading, so
        /// captions from the layout pass through the same conversion.
        /// </summary>
        void CreatePivot(Control form)
        {
            pivot = new ASPxPivotGrid { ID = "Pivot", ClientInstanceName = "FreeReportPivot", Width = System.Web.UI.WebControls.Unit.Percentage(100) };
            pivot.ClientSideEvents.BeginCallback = "function(){quantumFreeProgress(true);}";
            pivot.ClientSideEvents.EndCallback = "function(){quantumFreeProgress(false);}";
            pivot.ClientSideEvents.CallbackError = "function(){quantumFreeProgress(false);}";
            foreach (DataColumn column in data.Tables[0].Columns) pivot.Fields.Add(new PivotGridField { ID = "field" + pivot.Fields.Count, FieldName = column.ColumnName, Caption = column.ColumnName, Area = Numeric(column) ? PivotArea.DataArea : PivotArea.FilterArea, CellFormat = { FormatType = DevExpress.Utils.FormatType.Numeric, FormatString = "N2" } });
            byte[] layout = Layout(); if (layout.Length > 0) AccountingWorkspaceData.LoadPivot(pivot, layout);
            foreach (PivotGridField caption in pivot.Fields) caption.Caption = BrivoVel.Shared.DashboardXmlPolicy.Caption(caption.Caption);
            form.Controls.Add(pivot); Bind();
        }
        /// <summary>
        /// Opening and saving documents from the spreadsheet UI is disabled, so the only ways out
        /// are Export, Merge and Stage.
        /// </summary>
        void CreateSheet(Control form)
        {
            sheet = new ASPxSpreadsheet { ID = "Sheet", ClientInstanceName = "FreeReportSheet", Width = System.Web.UI.WebControls.Unit.Percentage(100), Height = System.Web.UI.WebControls.Unit.Pixel(700) };
            sheet.Settings.Behavior.Open = DevExpress.XtraSpreadsheet.DocumentCapability.Disabled;
            sheet.Settings.Behavior.Save = DevExpress.XtraSpreadsheet.DocumentCapability.Disabled;
            sheet.Settings.Behavior.SaveAs = DevExpress.XtraSpreadsheet.DocumentCapability.Disabled;
            sheet.ClientSideEvents.BeginSynchronization = "function(){quantumFreeProgress(true);}";
            sheet.ClientSideEvents.EndSynchronization = "function(){quantumFreeProgress(false);}";
            sheet.ClientSideEvents.CallbackError = "function(){quantumFreeProgress(false);}";
            string revisionPath = Path.Combine(directory, "free-upload-revision.txt");
            // The document ID combines the session value with the upload revision when
            // free-upload-revision.txt exists, so a new revision opens as a different document.
            // The delegate supplies the bytes only when needed: the stored layout, or an empty
            // xlsx workbook when the layout file is empty.
            sheet.Open((string)Context.Items["QuantumDesignerSession"] + (File.Exists(revisionPath) ? "-" + File.ReadAllText(revisionPath) : ""), DevExpress.Spreadsheet.DocumentFormat.Xlsx, delegate {
                byte[] layout = Layout(); if (layout.Length > 0) return layout;
                using (var workbook = new Workbook()) return workbook.SaveDocument(DevExpress.Spreadsheet.DocumentFormat.Xlsx);
            });
            form.Controls.Add(sheet);
            // The mail-merge source is the first table of the snapshot data, which Merge later
            // uses to generate workbooks.
            sheet.Document.MailMergeDataSource = data; sheet.Document.MailMergeDataMember = data.Tables[0].TableName;
        }
        void CreateDashboard(Control form)
        {
            var dashboard = new ASPxDashboard { ID = "Dashboard", ClientInstanceName = "Dashboard", Width = System.Web.UI.WebControls.Unit.Percentage(100), Height = System.Web.UI.WebControls.Unit.Pixel(700), UseDashboardConfigurator = false };
            dashboard.WorkingMode = editable ? WorkingMode.Designer : WorkingMode.ViewerOnly;
            // Creating or opening other dashboards, the SQL, JSON, OLAP and federation data
            // sources, and custom SQL are all turned off. The storage and DataLoading handler
            // supply the only dashboard and its data.
            dashboard.AllowCreateNewDashboard = false; dashboard.AllowOpenDashboard = false; dashboard.EnableSqlDataSource = false; dashboard.EnableJsonDataSource = false; dashboard.EnableOlapDataSource = false; dashboard.EnableFederationDataSource = false; dashboard.AllowExecutingCustomSql = false;
            dashboard.SetDashboardStorage(new FreeReportDashboardStorage(directory, data.Tables[0], editable));
            // Only the data source named "Default Datasource" receives the snapshot table. Other
            // names get no data from this handler.
            dashboard.DataLoading += delegate(object s, DevExpress.DashboardWeb.DataLoadingWebEventArgs e) { if (e.DataSourceName == "Default Datasource") e.Data = data.Tables[0]; };
            dashboard.InitialDashboardId = "report"; form.Controls.Add(dashboard);
        }
        /// <summary>
        /// True for every TypeCode from SByte to Decimal, that is all built-in integer and floating
        /// types. Char, Boolean, DateTime and String fall outside the range.
        /// </summary>
        static bool Numeric(DataColumn col)
        {
            TypeCode c = Type.GetTypeCode(col.DataType);
            return c >= TypeCode.SByte && c <= TypeCode.Decimal;
        }
        /// <summary>
        /// A staged draft takes priority over the stored layout.repx, so after a save every later
        /// request loads the draft. Either file must exist, or ReadAllBytes throws.
        /// </summary>
        byte[] Layout()
        {
            string draft = Path.Combine(directory, "free-draft.bin");
            return File.ReadAllBytes(File.Exists(draft) ? draft : Path.Combine(directory, "layout.repx"));
        }
        /// <summary>
        /// Reapplies the stored row filter each time it is called. A missing filter file means an
        /// empty RowFilter. Only the grid and pivot are bound here, since the sheet and dashboard
        /// get their data elsewhere.
        /// </summary>
        void Bind()
        {
            string filter = Path.Combine(directory, "free-filter.txt");
            var view = new DataView(data.Tables[0]) { RowFilter = File.Exists(filter) ? File.ReadAllText(filter) : "" };
            if (grid != null) { grid.DataSource = view; grid.DataBind(); }
            if (pivot != null) { pivot.DataSource = view; pivot.DataBind(); }
        }
        /// <summary>
        /// Converts the current view state to bytes and writes it to free-draft.bin through
        /// FreeReportDashboardStorage.Atomic. The grid conversion also takes the original
        /// layout.repx bytes, and the pivot conversion takes the current condition text.
        /// </summary>
        void Stage()
        {
            if (!editable) throw new HttpException(403, "Read only.");
            byte[] bytes;
            if (mode == 1) bytes = FreeReportGridLayout.WindowsLayout(grid, data.Tables[0], File.ReadAllBytes(Path.Combine(directory, "layout.repx")));
            else if (mode == 2) bytes = PivotXmlAdapter.WindowsLayout(pivot, filter.FilterExpression);
            else if (mode == 4) bytes = sheet.SaveCopy(DevExpress.Spreadsheet.DocumentFormat.Xlsx);
            else { ClientScript.RegisterStartupScript(GetType(), "dashboard-save", "var d=ASPxClientControl.GetControlCollection().GetByName('Dashboard');Promise.resolve(d.GetDashboardControl().findExtension('saveDashboard').saveDashboard()).then(()=>quantumFreeCommit());", true); return; }
            FreeReportDashboardStorage.Atomic(Path.Combine(directory, "free-draft.bin"), bytes);
            // Setting this flag only after the write means a failed write leaves the callback
            // result as an error rather than "stage".
            staged = true;
        }
        /// <summary>
        /// Produces one workbook per mail-merge result. One result is sent as rapor.xlsx, and
        /// several are zipped as rapor-1.xlsx, rapor-2.xlsx, and so on. For example, three results
        /// give a three-entry raporlar.zip.
        /// </summary>
        void Merge()
        {
            var workbooks = sheet.Document.GenerateMailMergeDocuments();
            if (workbooks.Count == 0) throw new InvalidOperationException("Rapor oluşturulamadı.");
            if (workbooks.Count == 1) { Send(((ISpreadsheetComponent)workbooks[0]).SaveDocument(DevExpress.Spreadsheet.DocumentFormat.Xlsx), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "rapor.xlsx"); return; }
            using (var output = new MemoryStream())
            {
                // The archive is created with leaveOpen set to true and disposed before ToArray,
                // so its central directory is written into the still-open output stream.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                    for (int i = 0; i < workbooks.Count; i++)
                    {
                        var entry = archive.CreateEntry("rapor-" + (i + 1) + ".xlsx");
                        using (var stream = entry.Open()) { var bytes = ((ISpreadsheetComponent)workbooks[i]).SaveDocument(DevExpress.Spreadsheet.DocumentFormat.Xlsx); stream.Write(bytes, 0, bytes.Length); }
                    }
                Send(output.ToArray(), "application/zip", "raporlar.zip");
            }
        }
        /// <summary>
        /// Writes the current view into memory in the requested format, then sends it as an
        /// attachment. The dashboard type throws here, and its items use their own export menu.
        /// </summary>
        void Export(string format)
        {
            using (var stream = new MemoryStream())
            {
                if (mode == 1)
                {
                    // Each exporter is added under the grid's parent so it can locate the grid by
                    // its ID.
                    var exporter = new ASPxGridViewExporter { GridViewID = grid.ID }; grid.Parent.Controls.Add(exporter);
                    if (format == "pdf") exporter.WritePdf(stream);
                    else if (format == "xls") exporter.WriteXls(stream);
                    else if (format == "html")
                    {
                        // The grid's HTML output is built by exporting to xlsx, loading that into
                        // a workbook and writing its first worksheet as HTML.
                        using (var workbook = new DevExpress.Spreadsheet.Workbook())
                        using (var xlsx = new MemoryStream())
                        {
                            exporter.WriteXlsx(xlsx);
                            workbook.LoadDocument(xlsx.ToArray(), DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                            workbook.ExportToHtml(stream, workbook.Worksheets[0]);
                        }
                    }
                    else exporter.WriteXlsx(stream);
                }
                else if (mode == 2)
                {
                    var exporter = new ASPxPivotGridExporter { ASPxPivotGridID = pivot.ID }; pivot.Parent.Controls.Add(exporter);
                    if (format == "pdf") exporter.ExportToPdf(stream); else if (format == "xls") exporter.ExportToXls(stream); else if (format == "html") exporter.ExportToHtml(stream); else exporter.ExportToXlsx(stream);
                }
                else if (mode == 4)
                {
                    // PDF uses the spreadsheet's PDF export, xls saves as Xls, and any other
                    // format is saved as xlsx.
                    if (format == "pdf") sheet.Document.ExportToPdf(stream);
                    else ((ISpreadsheetComponent)sheet.Document).SaveDocument(stream, format == "xls" ? DevExpress.Spreadsheet.DocumentFormat.Xls : DevExpress.Spreadsheet.DocumentFormat.Xlsx);
                }
                else throw new InvalidOperationException("Dashboard öğelerinin dışarı aktarma menüsünü kullanın.");
                // PDF and HTML get their own content types. xls and xlsx are sent as
                // application/octet-stream with the matching file extension.
                Send(stream.ToArray(), format == "pdf" ? "application/pdf" : format == "html" ? "text/html" : "application/octet-stream", "rapor." + format);
            }
        }
        void Send(byte[] bytes, string contentType, string file)
        {
            // Replaces any page output with the file bytes as a download and ends the response, so
            // nothing after this call renders for the request.
            Response.Clear(); Response.ContentType = contentType; Response.AddHeader("Content-Disposition", "attachment; filename=\"" + file + "\""); Response.BinaryWrite(bytes); Response.End();
        }
    }
}
