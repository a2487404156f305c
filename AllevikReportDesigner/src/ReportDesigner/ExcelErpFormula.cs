/*
 * Spreadsheet functions that forward each formula call to an outside process through files and
 * turn its JSON answer back into a cell value. ExcelErpFormula is built from a JSON definition,
 * checks required arguments, converts each argument to text and passes the id and texts to
 * ExcelWorkbookMailbox.Call. Call writes request.json into a directory named by a bridge header,
 * waits for response.json and caches scalar results for the current HTTP request in
 * HttpContext.Items. After one failed exchange, later calls in the same request fail at once, and
 * Evaluate shows any ExcelFunctionException as an invalid-value error.
 */
namespace Quantum.ReportDesigner
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Web;
    using DevExpress.Spreadsheet;
    using DevExpress.Spreadsheet.Functions;
    using Path = System.IO.Path;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal sealed class ExcelFunctionException : Exception
    {
        internal ExcelFunctionException(string message) : base(message) { }
    }

    internal static class ExcelWorkbookMailbox
    {
        /// <summary>
        /// Same exchange as the overload below, with the raw response text discarded.
        /// </summary>
        internal static JToken Call(int id, bool list, string[] args)
        {
            string raw;
            return Call(id, list, args, out raw);
        }

        internal static JToken Call(int id, bool list, string[] args, out string raw)
        {
            raw = null;
            var context = HttpContext.Current;
            System.Guid bridge;
            // The header must hold a GUID as 32 hex digits (format "N"); without it, or outside an
            // HTTP request, no mailbox can be found.
            if (context == null || !System.Guid.TryParseExact(context.Request.Headers["X-Quantum-Excel-Bridge"], "N", out bridge))
                throw new ExcelFunctionException("Excel hesaplama oturumu bulunamadı.");
            var directory = Path.Combine(GatewayModule.DirectoryForCurrentRequest(), "excel-" + bridge.ToString("N"));
            var request = Path.Combine(directory, "request.json");
            var response = Path.Combine(directory, "response.json");
            var cache = context.Items["QuantumExcelResults"] as Dictionary<string, JToken>;
            if (cache == null) context.Items["QuantumExcelResults"] = cache = new Dictionary<string, JToken>();
            // The serialized id, list flag and argument texts are both the request body and the
            // cache key, so a repeated call with equal arguments reuses the stored result.
            var json = JsonConvert.SerializeObject(new { id, list, args });
            JToken hit;
            if (!list && cache.TryGetValue(json, out hit)) return hit;
            lock (cache)
            {
                // Checked again inside the lock because another thread may have filled the entry
                // while this one waited; the lock also keeps one request file in flight per HTTP
                // request.
                if (!list && cache.TryGetValue(json, out hit)) return hit;
                // Set by an earlier failure, so later formulas fail at once instead of each
                // waiting out the 90-second timeout.
                if (context.Items["QuantumExcelMailboxFailed"] != null)
                    throw new ExcelFunctionException("ERP hesaplama bağlantısı kesildi. Yeniden hesaplamayı deneyin.");
                JObject result;
                try
                {
                    // Writing to a temporary name and then moving it means the other side never
                    // sees a half-written request.
                    File.WriteAllText(request + ".tmp", json);
                    File.Move(request + ".tmp", request);
                    result = ReadResponse(directory, response, out raw);
                }
                catch (IOException ex) { context.Items["QuantumExcelMailboxFailed"] = true; GatewayModule.RecordError(ex); throw new ExcelFunctionException("ERP hesaplama sonucuna erişilemedi. Yeniden hesaplamayı deneyin."); }
                catch (ExcelFunctionException) { context.Items["QuantumExcelMailboxFailed"] = true; throw; }
                // An error answer is thrown and never cached, so the same call is sent again next
                // time.
                if (result["error"] != null) throw new ExcelFunctionException((string)result["error"]);
                // List results are never cached and always go to the mailbox.
                if (!list) cache[json] = result["result"];
                return result["result"];
            }
        }

        private static JObject ReadResponse(string directory, string output, out string raw)
        {
            // Polls every 10 ms for up to 90 seconds, and gives up early if the directory is
            // removed.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow <= until && Directory.Exists(directory))
            {
                if (File.Exists(output))
                {
                    // Read sharing lets the writer still hold the file open; the response is
                    // deleted after reading so the next call waits for a fresh one.
                    try { string text; using (var stream = File.Open(output, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) using (var reader = new StreamReader(stream)) text = reader.ReadToEnd(); File.Delete(output); raw = text; return JObject.Parse(text); }
                    catch (FileNotFoundException) { }
                    catch (IOException exception) { var code = exception.HResult & 0xffff; if (code != 32 && code != 33) throw; }
                }
                Thread.Sleep(10);
            }
            throw new ExcelFunctionException("ERP fonksiyonu için bekleme süresi doldu.");
        }
    }

    internal sealed class ExcelErpFormula : ICustomFunction
    {
        private readonly int id;
        private readonly string name;
        private readonly ParameterInfo[] parameters;
        private readonly string[] types;
        private readonly int[] requiredAfterOptional;

        internal ExcelErpFormula(JToken definition)
        {
            id = (int)definition["id"];
            name = (string)definition["name"];
            var declared = (JArray)definition["parameters"];
            types = declared.Select(p => (string)p["type"]).ToArray();
            // Example: required flags [true, true, false, true] give a prefix of 2,
            // requiredAfterOptional [3] and parameter kinds Required, Required, Optional,
            // Optional.
            var requiredPrefix = declared.TakeWhile(p => (bool)p["required"]).Count();
            requiredAfterOptional = Enumerable.Range(requiredPrefix, declared.Count - requiredPrefix).Where(i => (bool)declared[i]["required"]).ToArray();
            parameters = declared.Select((p, i) => new ParameterInfo(ParameterType.Value, i < requiredPrefix ? ParameterAttributes.Required : ParameterAttributes.Optional)).ToArray();
        }

        public string Name { get { return name; } }
        public ParameterInfo[] Parameters { get { return parameters; } }
        public ParameterType ReturnType { get { return ParameterType.Value; } }
        public bool Volatile { get { return false; } }
        public string GetName(CultureInfo culture) { return name; }

        public ParameterValue Evaluate(IList<ParameterValue> values, EvaluationContext context)
        {
            try
            {
                // Required parameters after an optional one are declared Optional to the
                // spreadsheet, so they are enforced here.
                if (requiredAfterOptional.Any(i => i >= values.Count || values[i] == null || values[i].IsEmpty))
                    throw new ExcelFunctionException(name + ": Zorunlu formül parametresi eksik.");
                // Arguments beyond the declared list get a null type and convert as untyped.
                var result = ExcelWorkbookMailbox.Call(id, false, values.Select((argument, i) => ToText(argument, i < types.Length ? types[i] : null)).ToArray());
                var scalar = result["value"];
                if (scalar == null || scalar.Type == JTokenType.Null) return null;
                // Any kind other than date or number returns the value as a string.
                switch ((string)result["kind"])
                {
                    case "date": return (DateTime)scalar;
                    case "number": return (double)scalar;
                    default: return (string)scalar;
                }
            }
            catch (ExcelFunctionException ex) { HttpContext.Current.Items["QuantumExcelError"] = ex.Message; return ParameterValue.ErrorInvalidValueInFunction; }
        }

        private static string NumberText(double number, string type)
        {
            // Only serial numbers from 1 up to just before 2958466 become yyyy-MM-dd dates; the
            // time of day is dropped.
            if (type == "System.DateTime" && number >= 1 && number < 2958466) return DateTime.FromOADate(number).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Turkish culture gives a comma decimal separator, so 2.5 becomes "2,5".
            return number.ToString("G17", CultureInfo.GetCultureInfo("tr-TR"));
        }

        private static string ToText(ParameterValue value, string type)
        {
            if (value == null || value.IsError) return "";
            if (value.IsRange)
            {
                // Only the top-left cell of a range is used.
                Cell cell = value.RangeValue[0, 0];
                CellValue datum = cell.Value;
                // For string or untyped parameters, non-text cells send their displayed text, with
                // formatting.
                if ((type == "System.String" || string.IsNullOrEmpty(type)) && !datum.IsText) return cell.DisplayText;
                if (datum.IsDateTime) return datum.DateTimeValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (datum.IsNumeric) return NumberText(datum.NumericValue, type);
                if (datum.IsText) return datum.TextValue;
            }
            if (value.IsNumeric) return NumberText(value.NumericValue, type);
            if (value.IsText) return value.TextValue;
            if (value.IsBoolean) return value.BooleanValue ? "True" : "False";
            return "";
        }
    }
}
