/*
 * Injects a page script that sends a spreadsheet form's submissions through fetch and reports
 * progress to the parent frame. It wraps XMLHttpRequest.open once per window, so each same-origin
 * request carries the local client header and posts start and end messages to the parent. A
 * submission made by a button or by form.submit() is sent asynchronously after any in-progress
 * cell edit is committed and any pending spreadsheet change has been synchronized. The response is
 * then either saved as a download or replaces the current page.
 */
using System;
using System.Web.UI;

namespace Quantum.ReportDesigner
{
    internal static class SpreadsheetGatewayClient
    {
        /// <summary>
        /// The arguments are substituted into the script as the form element id, the window
        /// property that flags unsynchronized changes, the event name that signals synchronization,
        /// and the global editor object name; when no editor is given, its placeholder is replaced
        /// with an empty string.
        /// </summary>
        internal static void Register(Page page, string formId, string pending,
                                      string synchronized, string editor = null)
        {
            // The quantumSpreadsheet flag keeps a repeated run from wrapping open twice, and
            // relative URLs are resolved against the page before the origin test. send does
            // nothing while dataset.busy is set, stops if the editor cannot finish its edit, and
            // disables the enabled submit buttons until it ends. With the pending flag set, it
            // waits up to 30 seconds for the sync event and otherwise alerts. The clicked button's
            // name and value are added to the form data. A filename* value is URL-decoded and
            // preferred over the plain filename, with rapor as the fallback.
            const string script = @"(function(){
                var nativeOpen=XMLHttpRequest.prototype.open;
                if(!nativeOpen.quantumSpreadsheet){
                    var guardedOpen=function(method,url){
                        nativeOpen.apply(this,arguments);
                        if(new URL(url,location.href).origin===location.origin){
                            this.setRequestHeader('X-Quantum-Client','local-web');
                            var requestId='xhr-'+Date.now()+'-'+Math.random().toString(36).slice(2);
                            function signal(active){parent.postMessage({type:'quantum-excel-operation',id:requestId,active:active,message:'Rapor güncelleniyor…'},location.origin);}
                            this.addEventListener('loadstart',function(){signal(true);},{once:true});
                            this.addEventListener('loadend',function(){signal(false);},{once:true});
                        }
                    };
                    guardedOpen.quantumSpreadsheet=true;
                    XMLHttpRequest.prototype.open=guardedOpen;
                }
                var form=document.getElementById('__FORM__');
                if(!form)return;
                document.addEventListener('submit',function(event){
                    if(event.target!==form||event.defaultPrevented)return;
                    event.preventDefault();
                    send(event.submitter);
                });
                form.submit=function(){send(null);};
                async function send(button){
                    if(form.dataset.busy)return;
                    var editor=window['__EDITOR__'];
                    if(editor&&editor.IsEditingInProgress()){
                        editor.ApplyCellEdit();
                        if(editor.IsEditingInProgress())return;
                    }
                    form.dataset.busy='1';
                    var operation=Date.now()+'-'+Math.random().toString(36).slice(2);
                    function progress(active){
                            parent.postMessage({type:'quantum-excel-operation',id:operation,active:active,
                                message:(button&&button.value?button.value:'Çalışma tablosu')+' işlemi sürüyor…'},location.origin);
                    }
                    progress(true);
                    var commands=Array.from(form.querySelectorAll('input[type=submit]:enabled,button[type=submit]:enabled'));
                    commands.forEach(function(command){command.disabled=true;});
                    try{
                        document.activeElement.blur();
                        await new Promise(requestAnimationFrame);
                        if(window.__PENDING__)await new Promise(function(resolve,reject){
                            function done(){clearTimeout(timer);resolve();}
                            var timer=setTimeout(function(){
                                window.removeEventListener('__SYNC__',done);
                                reject(Error('Excel değişiklikleri henüz sunucuya ulaşmadı. Tekrar deneyin.'));
                            },30000);
                            window.addEventListener('__SYNC__',done,{once:true});
                        });
                        var body=new FormData(form);
                        if(button&&button.name)body.set(button.name,button.value);
                        var response=await fetch(form.action,{method:'POST',headers:{'X-Quantum-Client':'local-web'},body:body});
                        if(!response.ok){
                            var problem=await response.json().catch(function(){return {};});
                            throw Error(problem.title||problem.error||'Çalışma tablosu isteği tamamlanamadı ('+response.status+').');
                        }
                        var disposition=response.headers.get('Content-Disposition');
                        if(disposition){
                            var link=document.createElement('a');
                            link.href=URL.createObjectURL(await response.blob());
                            var encoded=disposition.match(/filename\*=UTF-8''([^;]+)/i);
                            link.download=encoded?decodeURIComponent(encoded[1]):(disposition.match(/filename=""?([^;""]+)/i)||[])[1]||'rapor';
                            link.click();
                            setTimeout(function(){URL.revokeObjectURL(link.href);},30000);
                        }else{
                            var text=await response.text();
                            document.open();
                            document.write(text);
                            document.close();
                        }
                    }catch(error){alert(error.message);}
                    finally{
                        commands.forEach(function(command){command.disabled=false;});
                        form.dataset.busy='';
                        progress(false);
                    }
                }
            })();";
            // Registration is keyed by page type and a fixed key, so ASP.NET emits the block only
            // once per page even if Register is called again; the placeholders are filled by plain
            // text replacement, and the true flag wraps the code in script tags.
            page.ClientScript.RegisterClientScriptBlock(page.GetType(),
                "quantum-spreadsheet-gateway", script.Replace("__FORM__", formId).Replace("__PENDING__", pending)
                    .Replace("__SYNC__", synchronized).Replace("__EDITOR__", editor ?? ""), true);
        }
    }
}
