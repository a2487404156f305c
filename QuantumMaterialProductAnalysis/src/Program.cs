/*
 * Command-line entry point that reads one JSON request from standard input, renders its pages as a
 * combined PDF or an xlsx workbook, and writes the file back as base64 inside a JSON object on
 * standard output. Every failure, size and count limits included, lands in the catch block, which
 * returns exit code 1 and reports only the exception type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Security;
using ObroTia.ModulRapor;
using EPPlus = OfficeOpenXml;
using Newtonsoft.Json;

public sealed class AnalysisInput
{
    public string Format;

    public List<MalzemeDetayliUrunAnalizSayfa> Pages;
}

public static class Program
{
    [STAThread]
    public static int Main()
    {
        Console.InputEncoding = System.Text.Encoding.UTF8;
        // Passing false leaves out the UTF-8 byte order mark, so the output begins directly with
        // the JSON brace.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        // Sets Turkish culture for the whole process, which governs number and date formatting
        // during rendering.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;

        try
        {
            ScriptPermissionManager.GlobalInstance = new ScriptPermissionManager(ExecutionMode.Unrestricted);
            var json = Console.In.ReadToEnd();
            // Length counts UTF-16 characters, not bytes; above 100,000,000 the input is rejected.
            if (json.Length > 100000000) throw new ArgumentException();
            // A body of just null yields a null input, and the next line then throws
            // NullReferenceException, reported by that name.
            var input = JsonConvert.DeserializeObject<AnalysisInput>(json);
            if (input.Pages == null || input.Pages.Count == 0 || input.Pages.Count > 250) throw new ArgumentException();

            byte[] result;
            // Comparison is exact and case-sensitive, so "PDF" falls through to the final
            // ArgumentException.
            if (input.Format == "pdf")
            {
                using (var report = XtraReportMalzemeDetayliUrunAnaliz.BirlesikRaporOlustur(input.Pages))
                using (var ms = new MemoryStream())
                {
                    report.ExportToPdf(ms);
                    result = ms.ToArray();
                }
            }
            else if (input.Format == "xlsx")
            {
                // The N format gives 32 hex digits with no dashes, so concurrent runs get distinct
                // temp files.
                var path = Path.Combine(Path.GetTempPath(), "QuantumWebAnalysis-" + Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    XtraReportMalzemeDetayliUrunAnaliz.ExcelKaydet(input.Pages, path);
                    result = File.ReadAllBytes(path);
                }
                finally { if (File.Exists(path)) File.Delete(path); }
            }
            else throw new ArgumentException();
            // Caps the raw file at 60,000,000 bytes; base64 grows it by four thirds, to at most
            // 80,000,000 characters.
            if (result.Length > 60000000) throw new ArgumentException();
            Console.Write(JsonConvert.SerializeObject(new { ok = true, content = Convert.ToBase64String(result) }));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Write(JsonConvert.SerializeObject(new { Ok = false, Error = ex.GetType().Name }));
            return 1;
        }
    }
}
