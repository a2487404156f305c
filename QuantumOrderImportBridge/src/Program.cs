/*
 * Converts the first worksheet of a base64-encoded spreadsheet, sent as JSON on standard input,
 * into a JSON grid of strings on standard output. Any exception from parsing, decoding, limits or
 * loading becomes one fixed Turkish error object with exit code 1, while success exits 0.
 */
using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; class Program { static int Main() { Console.InputEncoding = System.Text.Encoding.UTF8; Console.OutputEncoding = new System.Text.UTF8Encoding(false); string text = null; try { text = Console.In.ReadToEnd(); var d = JObject.Parse(text); Console.Write(JsonConvert.SerializeObject(Run(d))); return 0; } catch (Exception) { Console.Write(JsonConvert.SerializeObject(new{ok=false,error="Excel dosyası okunamadı. Dosya biçimini ve içeriğini kontrol edin."})); return 1; } }
static object Run(JObject input){
 string mode=(string)input["mode"];
 // Rows default to 20000 for sheet-native and 10001 for sheet, and with no explicit limit a larger
 // sheet is rejected rather than truncated. Numbers use round-trip text in Turkish culture, so 1.5
 // becomes "1,5"; dates become dd.MM.yyyy; other cells keep their displayed text.
 if(mode=="sheet"||mode=="sheet-native"){byte[] bytes=Convert.FromBase64String((string)input["content"]); if(bytes.Length>16000000) throw new ArgumentException(); using(var wb=new DevExpress.Spreadsheet.Workbook()){using(var ms=new MemoryStream(bytes)){string ext=(string)input["extension"]; var fmt=ext==".xls"?DevExpress.Spreadsheet.DocumentFormat.Xls:ext==".xlsm"?DevExpress.Spreadsheet.DocumentFormat.Xlsm:ext==".xlsb"?DevExpress.Spreadsheet.DocumentFormat.Xlsb:DevExpress.Spreadsheet.DocumentFormat.Xlsx; wb.LoadDocument(ms,fmt); int maxR=input["maxRows"]==null?(mode=="sheet-native"?20000:10001):(int)input["maxRows"], maxC=input["maxColumns"]==null?513:(int)input["maxColumns"]; if(maxR<1||maxR>20001||maxC<1||maxC>513) throw new ArgumentException(); var ws=wb.Worksheets[0]; var used=ws.GetUsedRange(); if((input["maxRows"]==null&&used.BottomRowIndex>=maxR)||(input["maxColumns"]==null&&used.RightColumnIndex>512))throw new ArgumentException(); var grid=new List<string[]>(); var f=CultureInfo.GetCultureInfo("tr-TR"); for(int r=0;r<=Math.Min(used.BottomRowIndex,maxR-1);r++){var row=new string[Math.Min(used.RightColumnIndex+1,maxC)]; for(int c=0;c<row.Length;c++){var cell=ws.Cells[r,c]; row[c]=cell.Value.IsNumeric?cell.Value.NumericValue.ToString("R",f):cell.Value.IsDateTime?cell.Value.DateTimeValue.ToString("dd.MM.yyyy",CultureInfo.InvariantCulture):cell.DisplayText;} grid.Add(row);} return new{ok=true,rows=grid}; }}}
 // Any other or missing mode fails into the error reply.
 throw new ArgumentException();}
}
