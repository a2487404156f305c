/*
 * Turns a catalog of ERP formula functions into a browser-side check for an editor event that
 * carries editorText and a cancel flag. Register filters and deduplicates the definitions and
 * serializes them as JSON. It then emits a script that passes that JSON to the JavaScript factory
 * in Handler and stores the returned (s, e) callback on window.quantumExcelEditFormula. The
 * callback parses a formula that starts with a catalog function call. It cancels the edit and
 * shows a message in the erpFormulaError element when the call is a list function or its arguments
 * do not fit; otherwise it may rewrite comma separators to semicolons.
 */
using System;
using System.Linq;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quantum.ReportDesigner {
    internal static class ExcelFormulaEditing {
        /// <summary>
        /// The factory keys definitions by upper-cased name, so lookup ignores case, and formulas
        /// not starting with '=name(' for a known name pass untouched. The scan skips quoted text,
        /// where a doubled quote stays inside the string, and nested brackets. It splits on
        /// top-level ';' or ',' and stops at the first unmatched ')'. A comma between two digits
        /// stays a decimal comma, so '=F(1,5;A1)' gives the slots '1,5' and 'A1'. '=F()' gives no
        /// slots, while '=F(a;)' gives 'a' and an empty slot. A slot still equal to a '#' parameter
        /// name, more slots than parameters, or an empty required slot is rejected.
        /// </summary>
        private const string Handler = @"function(definitions){
            const functions=new Map(definitions.map(d=>[d.name.toUpperCase(),d]));
            return function(s,e){
                const alert=document.getElementById('erpFormulaError');
                alert.hidden=true;
                alert.textContent='';
                const formula=e.editorText;
                const start=/^\s*=\s*([^\s(=]+)\s*\(/u.exec(formula);
                if(!start)return;
                const definition=functions.get(start[1].toUpperCase());
                if(!definition)return;
                function reject(message){
                    e.cancel=true;
                    alert.textContent=message;
                    alert.hidden=false;
                    parent.postMessage({type:'quantum-excel-dirty'},location.origin);
                }
                if(definition.list){
                    reject(definition.name+' listeleme fonksiyonudur. Formüller › ERP Özel Fonksiyonlar menüsündeki ## kullanımına bakın.');
                    return;
                }
                const slots=[], separators=[], stack=[];
                let quote='', from=start[0].length, end=-1;
                for(let i=from;i<formula.length;i++){
                    const ch=formula[i];
                    if(quote){
                        if(ch===quote){
                            if(formula[i+1]===quote)i++;
                            else quote='';
                        }
                        continue;
                    }
                    if(ch==='""'||ch===""'""){quote=ch;continue;}
                    if(ch==='('||ch==='['||ch==='{'){stack.push(ch);continue;}
                    if(ch===')'||ch===']'||ch==='}'){
                        if(stack.length){stack.pop();continue;}
                        if(ch===')'){end=i;break;}
                        continue;
                    }
                    if(stack.length||(ch!==';'&&ch!==','))continue;
                    if(ch===','&&/\d/.test(formula[i-1])&&/\d/.test(formula[i+1]))continue;
                    slots.push(formula.slice(from,i).trim());
                    separators.push(i);
                    from=i+1;
                }
                if(end<0){reject('Formülü tamamlayın ve parantezi kapatın.');return;}
                const last=formula.slice(from,end).trim();
                if(last||slots.length)slots.push(last);
                if(slots.some((slot,i)=>definition.parameters[i]?.startsWith('#')&&slot===definition.parameters[i])){
                    reject('Parametre adlarını gerçek değerlerle değiştirin. Formüller › ERP Özel Fonksiyonlar › Hücreye Ekle ile değer veya hücre seçebilirsiniz.');
                    return;
                }
                if(slots.length>definition.required.length||definition.required.some((required,i)=>required&&!slots[i])){
                    reject(definition.name+' için parametreleri kontrol edin. Parametreleri noktalı virgülle (;) ayırın.');
                    return;
                }
                if(separators.some(index=>formula[index]===',')){
                    const corrected=formula.split('');
                    for(const index of separators)corrected[index]=';';
                    e.editorText=corrected.join('');
                }
            };
        }";

        /// <summary>
        /// Each definition needs an id, a name, a list flag and a parameters array of name/required
        /// objects. Ids in rejected are left out of the catalog, so formulas calling them pass the
        /// browser check unexamined.
        /// </summary>
        internal static void Register(Page page, JArray definitions, System.Collections.Generic.ISet<int> rejected) {
            // Ordering by list puts non-list definitions first, because false sorts before true,
            // so when names collide ignoring case First keeps the non-list one. Parameter names
            // and required flags become two parallel arrays indexed by position.
            var catalog = definitions.Where(d => !string.IsNullOrWhiteSpace((string)d["name"]) && !rejected.Contains((int)d["id"]))
                .OrderBy(d => (bool)d["list"]).GroupBy(d => (string)d["name"], StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .Select(d => new { name = (string)d["name"], list = (bool)d["list"],
                    parameters = ((JArray)d["parameters"]).Select(p => (string)p["name"]).ToArray(),
                    required = ((JArray)d["parameters"]).Select(p => (bool)p["required"]).ToArray() });
            string catalogJson = JsonConvert.SerializeObject(catalog, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
            // Registration uses a fixed type and key, so a second call on the same page adds no
            // second block; true wraps the code in script tags.
            page.ClientScript.RegisterClientScriptBlock(page.GetType(), "excel-formula-edit",
                "window.quantumExcelEditFormula=(" + Handler + ")(" + catalogJson + ");", true);
        }
    }
}
