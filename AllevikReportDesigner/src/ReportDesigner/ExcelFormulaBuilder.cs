/*
 * Lets a user build a call to a named worksheet function and place it in a spreadsheet cell,
 * across one browser round trip. Register filters and deduplicates the definitions and sends them,
 * with the sheet names, to a client script. The script shows a modal dialog with a value-or-cell
 * choice for each parameter. It then writes the target cell and the arguments as JSON into a
 * payload field and clicks a postback button. Insert reads that payload, checks it again against
 * the definitions and the rejected set, builds the formula text and writes it into the cell. Both
 * methods need the same definitions and rejected set, because Insert accepts only the definition
 * Register would have offered for that name.
 */
using DevExpress.Spreadsheet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;

namespace Quantum.ReportDesigner {
    /// <summary>
    /// The script also looks up elements with the ids erpFormulaPayload, erpFormulaCatalog, excel,
    /// status and InsertErpFormula, which Markup does not contain, so the hosting page must supply
    /// them.
    /// </summary>
    internal static class ExcelFormulaBuilder {
        /// <summary>
        /// Dialog shell that the script fills in. The h2 gets the function name, data-target gets
        /// the destination cell, data-fields gets one row per parameter, data-preview gets the
        /// formula text, and the alert paragraph gets any validation or status message. Each
        /// parameter row is laid out as a three-column grid, with the hint spanning the full width.
        /// </summary>
        internal const string Markup = @"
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
            </style>";

        /// <summary>
        /// Runs once per page load, taking Register's JSON as data. quantumOpenFormulaBuilder(id,
        /// restore) rebuilds the parameter rows. Without restore, the target is the client
        /// workbook's active cell; with restore, the earlier target, modes, sheets and values are
        /// reapplied by index. The insert button checks required values and the A1 pattern, stores
        /// the target and arguments in the payload field, and clicks the postback button. While the
        /// excel element is marked busy, insert, close and Escape do nothing. After a postback, a
        /// leftover payload reopens the dialog with the status text, so a failed insert keeps the
        /// user's input.
        /// </summary>
        private const string Script = @"function(data){
            const dialog=document.getElementById('erpFormulaBuilder');
            const title=dialog.querySelector('h2'),target=dialog.querySelector('[data-target]');
            const fields=dialog.querySelector('[data-fields]'),error=dialog.querySelector('[role=alert]');
            const preview=dialog.querySelector('[data-preview]');
            const insert=dialog.querySelector('[data-insert]'),close=dialog.querySelector('[data-close]');
            const payload=document.getElementById('erpFormulaPayload');
            let definition,location,controls=[];
            function node(tag,text){const e=document.createElement(tag);if(text)e.textContent=text;return e;}
            function updatePreview(){
                preview.value='='+definition.name+'('+controls.map(c=>c.mode.value==='cell'
                    ?""'""+c.sheet.value.replace(/'/g,""''"")+""'!""+c.value.value.trim().toUpperCase()
                    :'""'+c.value.value.replace(/""/g,'""""')+'""').join(';')+')';
            }
            window.quantumOpenFormulaBuilder=function(id,restore){
                definition=data.definitions.find(d=>d.id===id);
                if(!definition)return;
                location=restore;
                if(!location){
                    const workbook=window.ExcelEngineWorkbook,selection=workbook.GetSelection();
                    location={sheet:workbook.GetActiveSheetName(),column:selection.activeCellColumnIndex,row:selection.activeCellRowIndex};
                }
                title.textContent=definition.name;
                target.textContent='Hedef '+location.sheet+' · Satır '+(location.row+1)+', sütun '+(location.column+1);
                fields.replaceChildren();controls=[];error.textContent='';
                definition.parameters.forEach((parameter,index)=>{
                    const row=node('div'),label=node('label',parameter.label+(parameter.required?' *':''));
                    const mode=node('select'),value=node('input'),sheet=node('select'),hint=node('small',parameter.help);
                    mode.setAttribute('aria-label',parameter.label+' giriş türü');
                    mode.append(new Option('Değer','value'),new Option('Hücre','cell'));
                    sheet.setAttribute('aria-label',parameter.label+' sayfası');
                    data.sheets.forEach(name=>sheet.append(new Option(name,name)));
                    sheet.value=location.sheet;sheet.hidden=true;
                    value.setAttribute('aria-label',parameter.label);
                    value.value=parameter.value;value.maxLength=8192;
                    const previous=restore&&restore.arguments[index];
                    if(previous){mode.value=previous.mode;sheet.value=previous.sheet;value.value=previous.value;}
                    function update(){sheet.hidden=mode.value!=='cell';value.placeholder=mode.value==='cell'?'A1 veya $A$1':'Gerçek parametre değeri';}
                    mode.onchange=()=>{update();updatePreview();};value.oninput=updatePreview;sheet.onchange=updatePreview;update();
                    label.append(value);row.append(label,mode,sheet,hint);fields.append(row);
                    controls.push({mode,value,sheet,parameter});
                });
                updatePreview();
                document.getElementById('erpFormulaCatalog').close();
                dialog.showModal();
                controls[0]?.value.focus();
            };
            close.onclick=()=>{
                if(document.getElementById('excel').dataset.busy)return;
                payload.value='';dialog.close();
            };
            dialog.addEventListener('cancel',event=>{
                if(document.getElementById('excel').dataset.busy)event.preventDefault();
                else payload.value='';
            });
            insert.onclick=()=>{
                if(document.getElementById('excel').dataset.busy)return;
                for(const control of controls){
                    if(control.parameter.required&&!control.value.value.trim()){
                        error.textContent=control.parameter.label+' için bir değer veya hücre girin.';control.value.focus();return;
                    }
                    if(control.mode.value==='cell'&&!/^\$?[A-Za-z]{1,3}\$?[1-9][0-9]{0,6}$/.test(control.value.value.trim())){
                        error.textContent='Hücre başvurusunu A1 veya $A$1 biçiminde girin.';control.value.focus();return;
                    }
                }
                payload.value=JSON.stringify({...location,id:definition.id,arguments:controls.map(c=>({
                    mode:c.mode.value,value:c.value.value,sheet:c.sheet.value
                }))});
                document.getElementById('InsertErpFormula').click();
            };
            try{
                if(payload.value){
                    const previous=JSON.parse(payload.value);
                    window.quantumOpenFormulaBuilder(previous.id,previous);
                    error.textContent=document.getElementById('status').textContent;
                }
            }catch(e){error.textContent='Formül parametrelerini yeniden seçin.';}
        }";

        /// <summary>
        /// Drops list definitions and those in rejected, then keeps the first definition for each
        /// name compared case-insensitively. For example, if ids 5 and 9 are both named SUM and 5
        /// comes first, only 5 is offered. A parameter's label falls back to its name when the
        /// caption is blank, and a missing value or help becomes an empty string.
        /// </summary>
        internal static void Register(Page page, JArray definitions, ISet<int> rejected, IWorkbook book) {
            var data = new {
                definitions = definitions
                    .Where(d => !(bool)d["list"] && !rejected.Contains((int)d["id"]))
                    .GroupBy(d => (string)d["name"], StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .Select(d => new {
                        id = (int)d["id"],
                        name = (string)d["name"],
                        parameters = ((JArray)d["parameters"]).Select(p => new {
                            name = (string)p["name"],
                            label = string.IsNullOrWhiteSpace((string)p["caption"]) ? (string)p["name"] : (string)p["caption"],
                            required = (bool)p["required"],
                            value = (string)p["value"] ?? "",
                            help = (string)p["help"] ?? ""
                        })
                    }),
                sheets = book.Worksheets.Select(s => s.Name).ToArray()
            };
            // EscapeHtml escapes characters such as < and quotes inside string values, so the JSON
            // cannot end the surrounding script block when it is embedded in the page.
            string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
            // The script is a function expression, so wrapping it in parentheses and appending the
            // JSON as the call argument runs it immediately at startup. The fixed key means a
            // second registration on the same page adds nothing.
            page.ClientScript.RegisterStartupScript(page.GetType(), "excel-formula-builder", "(" + Script + ")(" + json + ");", true);
        }

        /// <summary>
        /// Every check the dialog made is repeated here, because the payload comes from the
        /// browser. Each failure throws ExcelFunctionException with a message for the user before
        /// the cell is touched.
        /// </summary>
        internal static void Insert(IWorkbook book, JArray definitions, ISet<int> rejected, string payload) {
            // Empty payloads and payloads over 65536 characters are refused before parsing.
            if (string.IsNullOrEmpty(payload) || payload.Length > 65536) throw new ExcelFunctionException("Formül parametreleri eksik veya çok uzun.");
            JObject input;
            // Malformed JSON is turned into the user-facing exception instead of propagating as a
            // parser error.
            try { input = JObject.Parse(payload); } catch (JsonException) { throw new ExcelFunctionException("Formül parametreleri okunamadı."); }
            // A missing or null id gives null, which matches no definition below.
            int? id = (int?)input["id"];
            // List definitions cannot be inserted even when their id matches.
            JToken definition = definitions.FirstOrDefault(d => (int)d["id"] == id && id.HasValue && !(bool)d["list"]);
            if (definition == null || rejected.Contains((int)definition["id"])) throw new ExcelFunctionException("Bu ERP fonksiyonu çalışma kitabında kullanılamıyor.");
            // Repeats Register's group-then-first choice. The first usable definition with the
            // same name, ignoring case, must be the requested one; otherwise a reopened dialog
            // could insert a definition shadowed by an earlier one of the same name.
            JToken current = definitions.First(d => !(bool)d["list"] && !rejected.Contains((int)d["id"]) && string.Equals((string)d["name"], (string)definition["name"], StringComparison.OrdinalIgnoreCase));
            if ((int)current["id"] != id || !id.HasValue) throw new ExcelFunctionException("Aynı adda önceki fonksiyon tanımı kullanılıyor. Listedeki ilk tanımı seçin.");
            JArray parameters = (JArray)definition["parameters"], arguments = input["arguments"] as JArray;
            // Arguments are matched to parameters by position, so the two counts must be equal.
            if (arguments == null || arguments.Count != parameters.Count) throw new ExcelFunctionException("Fonksiyon parametre sayısı değişti. Fonksiyonu yeniden seçin.");
            // Sheet names are compared exactly, including case.
            var sheet = book.Worksheets.FirstOrDefault(s => s.Name == (string)input["sheet"]);
            // A missing row or column becomes -1 and fails the range check. Both values are
            // zero-based, and the upper bounds of 1048576 rows and 16384 columns are the worksheet
            // grid size.
            int row = (int?)input["row"] ?? -1, column = (int?)input["column"] ?? -1;
            if (sheet == null || row < 0 || row >= 1048576 || column < 0 || column >= 16384) throw new ExcelFunctionException("Hedef hücre bulunamadı. Hücreyi yeniden seçin.");
            Cell target = sheet.Cells[row, column];
            // A locked cell blocks the insert only while its sheet is protected.
            if (sheet.IsProtected && target.Protection.Locked) throw new ExcelFunctionException("Seçili hücre düzenlemeye karşı korunuyor.");
            var terms = new List<string>();
            // Arguments are checked and rendered in parameter order, and the first bad one stops
            // the loop.
            for (int i = 0; i < arguments.Count; i++) {
                JToken argument = arguments[i];
                string value = (string)argument["value"] ?? "";
                // A whitespace-only value counts as empty for a required parameter.
                if ((bool)parameters[i]["required"] && string.IsNullOrWhiteSpace(value)) throw new ExcelFunctionException((string)parameters[i]["caption"] + " için bir değer veya hücre girin.");
                // In cell mode the reference can point to any sheet picked in the dialog, not only
                // the target sheet.
                if ((string)argument["mode"] == "cell") {
                    var other = book.Worksheets.FirstOrDefault(s => s.Name == (string)argument["sheet"]);
                    var match = Regex.Match(value.Trim(), @"^\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6})$");
                    int other_column = 0;
                    // Converts the column letters as base 26 with A=1. AB gives 1*26+2=28, and XFD
                    // gives 24*676+6*26+4=16384, the last allowed column.
                    if (match.Success) foreach (char c in match.Groups[1].Value.ToUpperInvariant()) other_column = other_column * 26 + c - 'A' + 1;
                    // The row pattern allows at most seven digits, so int.Parse cannot overflow,
                    // and rows above 1048576 are still rejected here.
                    if (other == null || !match.Success || other_column > 16384 || int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) > 1048576) throw new ExcelFunctionException("Geçerli bir hücre başvurusu girin. Örnek A1 veya $A$1.");
                    // The sheet name is always quoted with embedded apostrophes doubled, so Q1's
                    // becomes 'Q1''s'!B2. The reference is uppercased but keeps any $ signs.
                    terms.Add("'" + other.Name.Replace("'", "''") + "'!" + value.Trim().ToUpperInvariant());
                } else if ((string)argument["mode"] == "value") terms.Add("\"" + value.Replace("\"", "\"\"") + "\"");
                else throw new ExcelFunctionException("Parametre için Değer veya Hücre seçin.");
            }
            // Value-mode arguments became string literals with inner double quotes doubled, so a"b
            // became "a""b". Any mode other than cell or value threw before reaching this line.
            string formula = "=" + (string)definition["name"] + "(" + String.Join(",", terms) + ")";
            // The 8192 limit covers the whole formula text, including the leading equals sign.
            if (formula.Length > 8192) throw new ExcelFunctionException("Formül 8192 karakter sınırını aşıyor.");
            // Terms are joined with commas because FormulaInvariant takes the invariant,
            // culture-independent separators.
            target.FormulaInvariant = formula;
            // Calculates this cell right away so its result is shown at once.
            target.Calculate();
            // Switches to the target sheet and selects the cell so the user sees the inserted
            // formula.
            book.Worksheets.ActiveWorksheet = sheet;
            sheet.SelectedCell = target;
        }
    }
}
