/*
 * Hosts a DevExpress spreadsheet editor in a page that talks to its parent window through
 * same-origin postMessage calls. OnInit reads snapshot.json from the per-request directory, builds
 * the header buttons, opens the workbook (CreateWorkbook supplies its bytes), forces manual
 * calculation and registers the snapshot's ERP definitions as custom functions. Definitions that
 * fail to register go into rejectedFunctions, a set that the ribbon catalog, the formula builder
 * and the pre-render warning all read. Button postbacks run Calculate, Download or
 * StageLibrarySave. Lists expands list definitions into worksheet cells and writes
 * excel-sql-tables.json, which StageLibrarySave later copies into a draft.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Functions;
using DevExpress.Utils;
using DevExpress.Web;
using DevExpress.Web.ASPxSpreadsheet;
using DevExpress.XtraSpreadsheet;
using DevExpress.XtraSpreadsheet.Import;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quantum.ReportDesigner {
    public class ExcelEnginePage : Page {
        /// <summary>
        /// Byte limit shared by the workbook-size check, the tables-file check and the running
        /// total in Lists. The messages shown to the user call it 25 MB.
        /// </summary>
        const int SqlLibraryFileLimit = 25000000;
        ASPxSpreadsheet sheet;
        JObject snapshot;
        Literal status;
        HtmlInputHidden formulaPayload;
        string directory;
        /// <summary>
        /// Ids of definitions whose registration threw. Once an id is here, RegisterFunctions skips
        /// it on every later call, and the catalog hides its insert button.
        /// </summary>
        readonly HashSet<int> rejectedFunctions = new HashSet<int>();
        /// <summary>
        /// Order matters here: the snapshot must be loaded before any control reads it, and status
        /// must exist before anything calls ShowError. RegisterFunctions must run on the opened
        /// document before the catalog reads rejectedFunctions.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            directory = GatewayModule.DirectoryForCurrentRequest();
            // Fields read from the snapshot in this class are name, allowSave, calculate and
            // definitions.
            snapshot = JObject.Parse(File.ReadAllText(Path.Combine(directory, "snapshot.json")));
            var html = new HtmlGenericControl("html");
            var head = new HtmlHead();
            var body = new HtmlGenericControl("body");
            var form = new HtmlForm { ID = "excel" };
            Controls.Add(html);
            html.Controls.Add(head);
            html.Controls.Add(body);
            body.Controls.Add(form);
            Title = "Çalışma Tablosu";
            head.Controls.Add(new LiteralControl("<meta charset='utf-8'><style>body{margin:0;font:13px Segoe UI;color:#24364a}header{padding:8px;background:#eef3f8;display:flex;gap:8px;align-items:center;flex-wrap:wrap}button,input[type=submit]{padding:6px 9px}#status{padding:6px 8px;color:#a12525}#status:empty{display:none}</style>"));
            form.Controls.Add(new LiteralControl("<header><strong>" + HttpUtility.HtmlEncode((string)snapshot["name"]) + "</strong>"));
            // Action buttons are rendered disabled, and the client Init handler enables every
            // data-excel-command button once the spreadsheet is ready. A click before that point
            // cannot post back.
            form.Controls.Add(Action("Tümünü Hesapla", delegate { Calculate(false); }));
            // This button does not post back; it only asks the parent window to open its
            // custom-function screen.
            form.Controls.Add(new LiteralControl("<button type='button' onclick=\"parent.postMessage({type:'quantum-excel-functions'},location.origin)\">Özel Fonksiyon</button>"));
            form.Controls.Add(Action("Tümünü Listele Hesapla", delegate { Calculate(true); }));
            // A missing or null allowSave counts as false, so no save button or listener is added.
            if(((bool?)snapshot["allowSave"]).GetValueOrDefault()) {
                // The save button is hidden and has a static client ID so the message listener can
                // find it. It is clicked only for a quantum-excel-save message from the parent on
                // the same origin, and only while the button is enabled.
                var save = Action("Kaydet", StageLibrarySave);
                save.ID = "SqlSaveCommand";
                save.ClientIDMode = ClientIDMode.Static;
                save.Attributes["hidden"] = "hidden";
                form.Controls.Add(save);
                ClientScript.RegisterClientScriptBlock(GetType(), "excel-sql-save-command",
                    "addEventListener('message',function(e){if(e.source===parent&&e.origin===location.origin&&e.data&&e.data.type==='quantum-excel-save'){var b=document.getElementById('SqlSaveCommand');if(b&&!b.disabled)b.click();}});",
                    true);
            }
            form.Controls.Add(Action("Farklı Kaydet", Download));
            form.Controls.Add(new LiteralControl("</header><div id='status' role='status'>"));
            // With view state off, a message appears only in the response that set it. Since
            // ShowError fills the literal only while it is empty, the first error of a request
            // wins.
            status = new Literal { EnableViewState = false };
            form.Controls.Add(status);
            form.Controls.Add(new LiteralControl("</div>"));
            form.Controls.Add(new LiteralControl("<div id='erpFormulaError' role='alert' hidden style='padding:6px 8px;color:#a12525'></div>"));
            sheet = new ASPxSpreadsheet { ID = "Workbook", ClientInstanceName = "ExcelEngineWorkbook", Width = Unit.Percentage(100), Height = Unit.Pixel(760) };
            // Built-in open and save are turned off, so files leave the page only through Download
            // and StageLibrarySave.
            sheet.Settings.Behavior.Open = DocumentCapability.Disabled;
            sheet.Settings.Behavior.Save = DocumentCapability.Disabled;
            sheet.Settings.Behavior.SaveAs = DocumentCapability.Disabled;
            // The window flags set below track edits and pending callbacks for client script.
            // quantumExcelPending is set during synchronization and cleared on its end or on a
            // callback error, and its name is passed to SpreadsheetGatewayClient.Register.
            sheet.ClientSideEvents.DocumentChanged = "function(){window.quantumExcelDirty=true;parent.postMessage({type:'quantum-excel-dirty'},location.origin);}";
            sheet.ClientSideEvents.CellEndEdit = "function(s,e){window.quantumExcelEditFormula(s,e);}";
            sheet.ClientSideEvents.BeginSynchronization = "function(){window.quantumExcelPending=true;parent.postMessage({type:'quantum-excel-operation',id:'sync',active:true,message:'Çalışma tablosu güncelleniyor…'},location.origin);}";
            sheet.ClientSideEvents.EndSynchronization = "function(){window.quantumExcelPending=false;window.dispatchEvent(new Event('quantum-excel-synced'));parent.postMessage({type:'quantum-excel-operation',id:'sync',active:false},location.origin);}";
            sheet.ClientSideEvents.CallbackError = "function(){window.quantumExcelPending=false;parent.postMessage({type:'quantum-excel-operation',id:'sync',active:false},location.origin);}";
            // Height is the viewport minus the header and 8 pixels, never below 360: for example,
            // innerHeight 900 with a 40-pixel header gives 852.
            sheet.ClientSideEvents.Init = "function(s){function size(){s.SetHeight(Math.max(360,innerHeight-document.querySelector('header').offsetHeight-8));}size();document.querySelectorAll('[data-excel-command]').forEach(function(b){b.disabled=false;});parent.postMessage({type:'quantum-excel-ready'},location.origin);addEventListener('resize',size);}";
            form.Controls.Add(sheet);
            // The document id comes from Context.Items, and CreateWorkbook is the callback that
            // supplies the xlsx bytes for it.
            sheet.Open((string)Context.Items["QuantumDesignerSession"], DocumentFormat.Xlsx, CreateWorkbook);
            // Manual mode is reapplied to the live document so that nothing recalculates until a
            // Calculate button is used.
            ManualCalculation(sheet.Document);
            RegisterFunctions(sheet.Document);
            ExcelFormulaEditing.Register(this, (JArray)snapshot["definitions"], rejectedFunctions);
            AddFormulaCatalog(form);
            formulaPayload = new HtmlInputHidden { ID = "erpFormulaPayload", ClientIDMode = ClientIDMode.Static };
            form.Controls.Add(formulaPayload);
            // The handler passes the hidden payload to ExcelFormulaBuilder.Insert, then empties
            // the field so a later postback cannot insert the same formula again. It then tells
            // the parent the document changed.
            var insert = Action("Hücreye Ekle", delegate {
                ExcelFormulaBuilder.Insert(sheet.Document, (JArray)snapshot["definitions"], rejectedFunctions, formulaPayload.Value);
                formulaPayload.Value = "";
                ClientScript.RegisterStartupScript(GetType(), "erp-formula-inserted", "parent.postMessage({type:'quantum-excel-dirty'},location.origin);", true);
            });
            insert.ID = "InsertErpFormula";
            insert.ClientIDMode = ClientIDMode.Static;
            insert.Attributes["hidden"] = "hidden";
            form.Controls.Add(insert);
            // Static dialog markup: the heading, target, fields, preview and alert elements are
            // empty here and carry data attributes for client-side use.
            form.Controls.Add(new LiteralControl(@"
            <dialog id='erpFormulaBuilder' aria-label='ERP Formülü Oluştur'>
                <h2></h2>
                <p data-target></p>
                <p>Her parametre için gerçek bir değer veya değer içeren hücreyi seçin.
                   Metin ve tarih değerlerinin tırnakları otomatik eklenir.</p>
                <div data-fields></div>
                <label class='formulaPreview'>Oluşturulan formül<input data-preview readonly></label>
                <p role='alert'></p>
                <div class='formulaBuilderActions'>
                    <button type='button' data-insert>Hücreye Ekle</button>
                    <button type='button' data-close>Kapat</button>
                </div>
            </dialog>
            <style>
                #erpFormulaBuilder{width:min(680px,85vw);max-height:80vh;border:1px solid #aebecd;border-radius:6px;padding:12px}
                #erpFormulaBuilder h2{margin:0 0 6px;overflow-wrap:anywhere}
                #erpFormulaBuilder p{margin:4px 0}
                #erpFormulaBuilder [data-fields]{display:grid;gap:6px}
                #erpFormulaBuilder [data-fields]>div{display:grid;grid-template-columns:minmax(0,1fr) 90px minmax(90px,120px);gap:6px;align-items:end}
                #erpFormulaBuilder label{display:grid;gap:3px}
                #erpFormulaBuilder input,#erpFormulaBuilder select{min-width:0;max-width:100%;padding:5px}
                #erpFormulaBuilder small{grid-column:1/-1}
                #erpFormulaBuilder .formulaPreview{margin-top:6px}
                #erpFormulaBuilder [data-preview]{width:100%;box-sizing:border-box;font-family:Consolas,monospace}
                #erpFormulaBuilder [role=alert]{color:#a12525}
                #erpFormulaBuilder .formulaBuilderActions{display:flex;justify-content:flex-end;gap:6px}
            </style>"));
            // Registered after the dialog and the hidden insert button have been added to the
            // form.
            ExcelFormulaBuilder.Register(this, (JArray)snapshot["definitions"], rejectedFunctions, sheet.Document);
            SpreadsheetGatewayClient.Register(this, "excel", "quantumExcelPending", "quantum-excel-synced", "ExcelEngineWorkbook");
        }
        /// <summary>
        /// Adds an ERP group with one custom command to the Formulas ribbon tab, plus a modal
        /// catalog that lists every named definition. If no Formulas tab is found, neither the
        /// ribbon command nor the catalog dialog is added.
        /// </summary>
        void AddFormulaCatalog(HtmlForm form) {
            sheet.CreateDefaultRibbonTabs(true);
            var formulas = sheet.RibbonTabs.Find(t => t.Name == "Formulas" || t is SRFormulasTab);
            if(formulas == null) return;
            var group = new RibbonGroup {
                Text = "ERP"
            };
            group.Items.Add(new RibbonButtonItem {
                Name = "ErpFormulaCatalog",
                Text = "ERP Özel Fonksiyonlar"
            });
            formulas.Groups.Add(group);
            sheet.ClientSideEvents.CustomCommandExecuted = "function(s,e){if(e.commandName==='ErpFormulaCatalog')document.getElementById('erpFormulaCatalog').showModal();}";
            var html = new StringBuilder("<dialog id='erpFormulaCatalog' aria-labelledby='erpFormulaTitle' style='width:min(680px,85vw);max-height:75vh;border:1px solid #aebecd;border-radius:6px'><h2 id='erpFormulaTitle'>ERP Özel Fonksiyonlar</h2><p>Aşağıdaki satırlar parametre adlarını gösterir. Gerçek değer veya hücre seçmek için Hücreye Ekle'yi kullanın. Köşeli parantezler isteğe bağlı parametreyi gösterir.</p>");
            // Blank names are dropped and the rest are sorted case-insensitively. Groups are keyed
            // by FormulaGroup, ignoring case, and GroupBy keeps the sorted order inside each
            // group.
            var rows = ((JArray)snapshot["definitions"])
                .Where(d => !string.IsNullOrWhiteSpace((string)d["name"]))
                .OrderBy(d => (string)d["name"], StringComparer.CurrentCultureIgnoreCase)
                .GroupBy(d => FormulaGroup((string)d["name"]), StringComparer.OrdinalIgnoreCase);
            foreach(var groupRows in rows) {
                html.Append("<details style='padding:5px 0'><summary>").Append(HttpUtility.HtmlEncode(groupRows.Key)).Append("</summary><ul>");
                foreach(var d in groupRows) {
                    var name = HttpUtility.HtmlEncode((string)d["name"]);
                    html.Append("<li><code>");
                    // List definitions are shown in the ##name;row:column form that Lists looks
                    // for in column A.
                    if((bool)d["list"])
                        html.Append("##").Append(name).Append(";satır:sütun");
                    else {
                        // Required parameters appear bare, optional ones in brackets, joined with
                        // "; ". For example, one required A and one optional B give (A; [B]).
                        var parameters = ((JArray)d["parameters"]).Select(p => (bool)p["required"] ? (string)p["name"] : "[" + (string)p["name"] + "]");
                        html.Append(name).Append('(').Append(HttpUtility.HtmlEncode(string.Join("; ", parameters))).Append(')');
                    }
                    html.Append("</code>");
                    if(rejectedFunctions.Contains((int)d["id"]))
                        html.Append(" · Excel'e yüklenemedi");
                    if(!string.IsNullOrWhiteSpace((string)d["description"])) html.Append("<div>").Append(HttpUtility.HtmlEncode((string)d["description"])).Append("</div>");
                    // Only scalar definitions that registered successfully get an insert button,
                    // and the button passes the numeric id to the client builder.
                    if(!(bool)d["list"] && !rejectedFunctions.Contains((int)d["id"]))
                        html.Append("<button type='button' aria-label='")
                            .Append(HttpUtility.HtmlAttributeEncode("Hücreye Ekle · " + (string)d["name"]))
                            .Append("' onclick='quantumOpenFormulaBuilder(").Append((int)d["id"]).Append(")'>Hücreye Ekle</button>");
                    html.Append("</li>");
                }
                html.Append("</ul></details>");
            }
            html.Append("<p><button type='button' onclick=\"this.closest('dialog').close()\">Kapat</button></p></dialog>");
            form.Controls.Add(new LiteralControl(html.ToString()));
        }
        /// <summary>
        /// Returns the name up to, but not including, its second underscore. "AB_CD_EF" gives
        /// "AB_CD", while "AB_CD" and "AB" have fewer than two underscores and are returned whole.
        /// </summary>
        static string FormulaGroup(string name) {
            var a = name.IndexOf('_');
            var b = a < 0 ? -1 : name.IndexOf('_', a + 1);
            return b < 0 ? name : name.Substring(0, b);
        }
        /// <summary>
        /// The gateway error from Context.Items is offered first, then the rejected-function count.
        /// Because ShowError keeps only the first message, an error raised by a button handler
        /// earlier in the request takes precedence over both.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            if(!string.IsNullOrEmpty(Context.Items["QuantumExcelError"] as string)) ShowError((string)Context.Items["QuantumExcelError"]);
            if(rejectedFunctions.Count > 0) ShowError(rejectedFunctions.Count + " ERP özel fonksiyonu Excel'e yüklenemedi. İlgili tanımları Excel Özel Fonksiyonlar ekranında kontrol edin.");
            base.OnPreRender(e);
        }
        /// <summary>
        /// Builds the initial workbook bytes. Manual mode is set before loading, and the
        /// BeforeImport hook stops the file's own calculation mode from taking over. Manual mode is
        /// set again after loading because the loaded document carries its own settings. An empty
        /// layout.repx yields a blank book whose first sheet is renamed. The format comes from the
        /// snapshot name's extension. Lists runs before the optional full rebuild, so any rebuild
        /// also covers the imported list data.
        /// </summary>
        byte[] CreateWorkbook() {
            using(var book = new Workbook()) using(var memory = new MemoryStream()) {
                ManualCalculation(book);
                book.BeforeImport += UseManualImport;
                string layout = Path.Combine(directory, "layout.repx");
                if(new FileInfo(layout).Length > 0) book.LoadDocument(File.ReadAllBytes(layout), Format((string)snapshot["name"]));
                else book.Worksheets[0].Name = "Sayfa1";
                ManualCalculation(book);
                RegisterFunctions(book);
                Lists(book);
                if((bool)snapshot["calculate"]) book.CalculateFullRebuild();
                book.SaveDocument(memory, DocumentFormat.Xlsx);
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Sets manual mode both on the workbook options and in the document calculation settings.
        /// It also turns off calculation on load, recalculation before saving and multithreaded
        /// calculation.
        /// </summary>
        static void ManualCalculation(IWorkbook book) {
            book.Options.CalculationMode = WorkbookCalculationMode.Manual;
            var options = book.DocumentSettings.Calculation;
            options.Mode = CalculationMode.Manual;
            options.FullCalculationOnLoad = false;
            options.RecalculateBeforeSaving = false;
            options.EnableMultiThreading = false;
        }
        /// <summary>
        /// Only the OpenXml, Xls and Xlsb importers are forced to manual mode; imports of any other
        /// format pass through unchanged.
        /// </summary>
        static void UseManualImport(object sender, SpreadsheetBeforeImportEventArgs args) {
            var open = args.Options as OpenXmlDocumentImporterOptions;
            if(open != null) open.OverrideCalculationMode = CalculationModeOverride.Manual;
            var xls = args.Options as XlsDocumentImporterOptions;
            if(xls != null) xls.OverrideCalculationMode = CalculationModeOverride.Manual;
            var xlsb = args.Options as XlsbDocumentImporterOptions;
            if(xlsb != null) xlsb.OverrideCalculationMode = CalculationModeOverride.Manual;
        }
        /// <summary>
        /// The extension is matched without regard to case, and any other extension, or none, is
        /// treated as xlsx. For example, "Rapor.XLSM" maps to Xlsm.
        /// </summary>
        static DocumentFormat Format(string name) {
            switch(Path.GetExtension(name).ToLowerInvariant()) {
                case ".xls": return DocumentFormat.Xls;
                case ".xlsm": return DocumentFormat.Xlsm;
                case ".xlsb": return DocumentFormat.Xlsb;
                default: return DocumentFormat.Xlsx;
            }
        }
        /// <summary>
        /// Wraps a handler so that an ExcelFunctionException becomes a status message instead of an
        /// error page; any other exception type propagates.
        /// </summary>
        Button Action(string text, Action action) {
            var button = new Button { Text = text };
            button.Attributes["data-excel-command"] = "";
            button.Attributes["disabled"] = "disabled";
            button.Click += (s, e) => {
                try {
                    action();
                }
                catch(ExcelFunctionException ex) {
                    ShowError(ex.Message);
                }
            };
            return button;
        }
        /// <summary>
        /// Encodes the text and keeps only the first message of the request.
        /// </summary>
        void ShowError(string text) {
            if(status != null && string.IsNullOrEmpty(status.Text)) status.Text = HttpUtility.HtmlEncode(text);
        }
        /// <summary>
        /// Functions are registered again first, which skips rejected ids and names already
        /// present. The list import and the full rebuild run inside BeginUpdate, and the finally
        /// block guarantees EndUpdate even if Lists or the calculation throws. Passing true
        /// re-imports list data and rewrites the tables file.
        /// </summary>
        void Calculate(bool lists) {
            var book = sheet.Document;
            RegisterFunctions(book);
            book.BeginUpdate();
            try {
                if(lists) Lists(book);
                book.CalculateFullRebuild();
            }
            finally {
                book.EndUpdate();
            }
        }
        /// <summary>
        /// The download name is the snapshot name with its extension replaced by .xlsx. filename*
        /// carries it percent-encoded as UTF-8, and Response.End stops further page processing.
        /// </summary>
        void Download() {
            string name = Path.GetFileNameWithoutExtension((string)snapshot["name"]) + ".xlsx";
            byte[] result = sheet.SaveCopy(DocumentFormat.Xlsx);
            Response.Clear();
            Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(name));
            Response.BinaryWrite(result);
            Response.End();
        }
        /// <summary>
        /// Both size checks run before anything is written, so a rejected save leaves the existing
        /// draft files as they were. The token file is deleted first and written last, so it exists
        /// only after the draft workbook and its tables copy are in place. The parent receives the
        /// same Guid in hyphenated "D" form, while the file stores the "N" form without hyphens.
        /// </summary>
        void StageLibrarySave() {
            byte[] workbook = sheet.SaveCopy(DocumentFormat.Xlsx);
            if(workbook.Length > SqlLibraryFileLimit)
                throw new ExcelFunctionException("Çalışma kitabı 25 MB sınırını aşıyor.");
            string seed = Path.Combine(directory, "excel-sql-tables.json");
            // && binds tighter than ||: the save is refused if Lists left a .limit marker, or if
            // the tables file exists and exceeds the limit.
            if(File.Exists(seed + ".limit") || File.Exists(seed) && new FileInfo(seed).Length > SqlLibraryFileLimit)
                throw new ExcelFunctionException("Üretilen tablolar 25 MB sınırını aşıyor.");
            string draft = Path.Combine(directory, "excel-sql-draft.xlsx");
            string draftSeed = Path.Combine(directory, "excel-sql-draft-tables.json");
            string token = Path.Combine(directory, "excel-sql-token.txt");
            File.Delete(token);
            File.WriteAllBytes(draft, workbook);
            // The draft tables file is copied or removed so that it always matches the current
            // tables file.
            if(File.Exists(seed))
                File.Copy(seed, draftSeed, true);
            else
                File.Delete(draftSeed);
            Guid draftId = Guid.NewGuid();
            File.WriteAllText(token, draftId.ToString("N"));
            ClientScript.RegisterStartupScript(GetType(), "excel-sql-save", "parent.postMessage({type:'quantum-excel-stage',draft:'" + draftId.ToString("D") + "'},location.origin);", true);
        }
        /// <summary>
        /// Skips rejected ids, blank names, list definitions and names the workbook already has. If
        /// Add throws InvalidOperationException or ArgumentException, the error is recorded, the id
        /// is rejected for the rest of the page's life, and the descriptions are skipped. A failure
        /// while registering descriptions is only recorded, and the function stays usable.
        /// </summary>
        void RegisterFunctions(IWorkbook book) {
            foreach(var definition in (JArray)snapshot["definitions"]) {
                int id = (int)definition["id"];
                string name = (string)definition["name"];
                if(rejectedFunctions.Contains(id) || string.IsNullOrWhiteSpace(name) || (bool)definition["list"] || book.CustomFunctions.Contains(name)) continue;
                try {
                    book.CustomFunctions.Add(new ExcelErpFormula(definition));
                }
                catch(InvalidOperationException ex) {
                    rejectedFunctions.Add(id);
                    GatewayModule.RecordError(ex);
                    continue;
                }
                catch(ArgumentException ex) {
                    rejectedFunctions.Add(id);
                    GatewayModule.RecordError(ex);
                    continue;
                }
                var register = book.GetService(typeof(ICustomFunctionDescriptionsRegisterService)) as ICustomFunctionDescriptionsRegisterService;
                if(register != null) {
                    try {
                        var arguments = new CustomFunctionArgumentsDescriptionsCollection();
                        // Every argument gets its caption and help text, with empty strings when
                        // either is missing, and the same "Metin" type label.
                        foreach(var p in (JArray)definition["parameters"]) arguments.Add(new CustomFunctionArgumentDescription((string)p["caption"] ?? "", (string)p["help"] ?? "", "Metin"));
                        register.RegisterFunctionDescriptions(name, (string)definition["description"] ?? "", arguments);
                    }
                    catch(ArgumentException ex) {
                        GatewayModule.RecordError(ex);
                    }
                }
            }
        }
        /// <summary>
        /// Scans the first 10 rows of column A on the first worksheet for text like
        /// "##NAME;r:c:arg1:arg2". r and c are zero-based import indices: "##X;2:3" imports the
        /// table with headers starting at cell D3 and records row 3, column 4. Rows that don't
        /// match a list definition are ignored.
        /// </summary>
        void Lists(IWorkbook book) {
            var sheet = book.Worksheets[0];
            var tables = new List<string>();
            // Starts at 2 for the enclosing brackets, and each entry adds its two strings plus a
            // fixed 12 bytes of overhead.
            long bytes = 2;
            bool found = false;
            for(int row = 0; row < 10; row++) {
                var value = sheet.Cells[row, 0].Value;
                if(!value.IsText || !value.TextValue.StartsWith("##", StringComparison.Ordinal)) continue;
                string text = value.TextValue;
                int mark = text.IndexOf(';');
                // A semicolon before index 3 would leave a name of zero length after the leading
                // "##".
                if(mark < 3) continue;
                var coordinates = text.Substring(mark + 1).Split(':');
                int r, c;
                // r and c must be positive and below the sheet's row and column counts. The
                // zero-based row 0 and column 0 are never accepted.
                if(coordinates.Length < 2 || !int.TryParse(coordinates[0], out r) || !int.TryParse(coordinates[1], out c) || r <= 0 || c <= 0 || r >= 1048576 || c >= 16384) continue;
                string name = text.Substring(2, mark - 2);
                var definition = ((JArray)snapshot["definitions"]).FirstOrDefault(d => (bool)d["list"] && string.Equals((string)d["name"], name, StringComparison.OrdinalIgnoreCase));
                if(definition == null) continue;
                found = true;
                try {
                    string error;
                    // At most two extra fields after r and c are passed, with double quotes
                    // stripped. For "##X;2:3:\"A\"" the arguments are ["A"].
                    var arguments = coordinates.Skip(2).Take(2).Select(x => x.Replace("\"", "")).ToArray();
                    // The out string is later spliced in unquoted as the value of "output", so it
                    // is used as JSON text.
                    var result = ExcelWorkbookMailbox.Call((int)definition["id"], true, arguments, out error);
                    using(var table = Table(result)) {
                        if(table.Rows.Count > 0) {
                            // Rejects tables that would run past the last row or column, counting
                            // the header row that Import adds.
                            if(r + table.Rows.Count >= 1048576 || c + table.Columns.Count > 16384)
                                throw new ExcelFunctionException("Liste çalışma sayfasına sığmıyor.");
                            sheet.Import(table, true, r, c);
                        }
                        // The closing brace of this JSON is cut off and the output value is
                        // appended in its place.
                        string tableJson = JsonConvert.SerializeObject(new { name, sheet = sheet.Name, row = r + 1, column = c + 1 });
                        bytes += Encoding.UTF8.GetByteCount(error) + Encoding.UTF8.GetByteCount(tableJson) + 12;
                        // Once the running total passes the limit, later entries are not kept, but
                        // the total keeps growing. The whole file is then skipped below.
                        if(bytes <= SqlLibraryFileLimit)
                            tables.Add(tableJson.Substring(0, tableJson.Length - 1) + ",\"output\":" + error + "}");
                    }
                }
                catch(ExcelFunctionException ex) {
                    ShowError(ex.Message);
                }
            }
            // Runs only when at least one row matched a list definition; otherwise an existing
            // tables file is left untouched.
            if(found) {
                string path = Path.Combine(directory, "excel-sql-tables.json");
                string temporary = path + ".tmp";
                // Over the limit, a .limit marker is written instead of the tables file, and
                // StageLibrarySave checks for that marker.
                if(bytes > SqlLibraryFileLimit) {
                    File.WriteAllText(path + ".limit", "1");
                    ShowError("Liste sonuçları 25 MB sınırını aşıyor ve SQL kitaplığına kaydedilemiyor.");
                    return;
                }
                // Writing to a temporary file and then replacing or moving it puts the finished
                // file in place in one step. The marker is removed only after that succeeds.
                File.WriteAllText(temporary, "[" + string.Join(",", tables) + "]");
                if(File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
                File.Delete(path + ".limit");
            }
        }
        /// <summary>
        /// Repeated titles get a case-insensitive numeric suffix: "Ad", "ad", "Ad" become "Ad", "ad
        /// 2", "Ad 3".
        /// </summary>
        static DataTable Table(JToken result) {
            var table = new DataTable();
            var names = new List<string>();
            foreach(var column in (JArray)result["columns"]) {
                string title = (string)column["title"], unique = title;
                int number = 1;
                while(names.Contains(unique, StringComparer.OrdinalIgnoreCase)) unique = title + " " + (++number);
                names.Add(unique);
                string kind = (string)column["kind"];
                // The kinds number, date and bool map to double, DateTime and bool; any other kind
                // becomes a string column.
                table.Columns.Add(unique, kind == "number" ? typeof(double) : kind == "date" ? typeof(DateTime) : kind == "bool" ? typeof(bool) : typeof(string));
            }
            // Row values are matched to columns by position, and JSON nulls become DBNull.
            foreach(var rowValue in (JArray)result["rows"])
                table.Rows.Add(rowValue.Select((value, i) => value.Type == JTokenType.Null ? DBNull.Value : value.ToObject(table.Columns[i].DataType)).ToArray());
            return table;
        }
    }
}
