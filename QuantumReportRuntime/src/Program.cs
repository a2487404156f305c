/*
 * Runs as a one-shot console process: it reads one JSON request from standard input, dispatches on
 * Format to chart, workbook, PDF or report rendering, and writes one JSON reply to standard output
 * with the result Base64-encoded. Report exports to Excel are then branded, and PDF exports can be
 * repeated into one file for multiple copies. Any exception becomes an ok=false reply with exit
 * code 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DevExpress.XtraReports.UI;

namespace Quantum.ReportRuntime
{
    public sealed class Column
    {
        public string Name;
        public string Type;
    }

    public sealed class Table
    {
        public string Name;
        public List<Column> Columns;
        public List<Dictionary<string, JToken>> Rows;
    }

    public sealed class Snapshot
    {
        public string DataSetName;
        public string DataMember;
        public string ReportClass;
        public List<Table> Tables;
        public Dictionary<string, string> ExcelInfo;
    }

    public sealed class RenderInput
    {
        public string Format;
        /// <summary>
        /// Carries the input bytes for every format: a report layout, a PDF for inspect and image,
        /// or a workbook for the spreadsheet conversions.
        /// </summary>
        public byte[] Layout;
        public Snapshot Snapshot;
        public string LegacyExecutable;
        public string ReportClass;
        public PivotChartInput Chart;
        /// <summary>
        /// Stays 1 when the request omits it; only pdf output uses it.
        /// </summary>
        public int Copies = 1;
    }

    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            Console.InputEncoding = System.Text.Encoding.UTF8;
            // UTF-8 without a byte order mark keeps stdout starting directly with the JSON reply.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // Turkish culture governs number and date formatting in everything rendered below.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;
            try
            {
                // Harici rapor scriptleri etkin değil.
                DevExpress.XtraReports.Security.ScriptPermissionManager.GlobalInstance = new DevExpress.XtraReports.Security.ScriptPermissionManager(DevExpress.XtraReports.Security.ExecutionMode.Deny);
                string json = Console.In.ReadToEnd();
                // The cap counts characters, not bytes.
                if (json.Length > 100000000) throw new ArgumentException();
                RenderInput input = JsonConvert.DeserializeObject<RenderInput>(json);
                byte[] bytes;
                if (input.Format == "pivot-chart")
                    bytes = PivotChartRenderer.Render(input.Chart);
                else if (input.Format == "convert-xls")
                    bytes = PivotChartRenderer.Xls(input.Layout);
                else if (input.Format == "workbook-xlsx")
                    bytes = PivotChartRenderer.Xlsx(input.Layout);
                else if (input.Format == "normalize-legacy")
                    bytes = LegacyReportLayoutConverter.ConvertLayout(input.Layout);
                else if (input.Format == "template")
                    bytes = ReportSnapshotRenderer.Template(input.LegacyExecutable, input.ReportClass);
                else if (input.Format == "inspect" || input.Format == "image")
                    using (DevExpress.Pdf.PdfDocumentProcessor pdf = new DevExpress.Pdf.PdfDocumentProcessor())
                    using (MemoryStream source = new MemoryStream(input.Layout))
                    {
                        pdf.LoadDocument(source);
                        if (input.Format == "image")
                        {
                            // Renders page 1 (pages are numbered from 1), scaled so its longer
                            // edge is 1400 pixels.
                            using (var bmp = pdf.CreateBitmap(1, 1400))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                bytes = ms.ToArray();
                            }
                        }
                        else
                            bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { pageCount = pdf.Document.Pages.Count, text = pdf.GetText() }));
                    }
                else
                    using (XtraReport report = ReportSnapshotRenderer.Create(input.Layout, input.Snapshot))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Turning off the parameter request and hiding each parameter lets the
                        // export run without a parameter prompt.
                        report.RequestParameters = false;
                        foreach (DevExpress.XtraReports.Parameters.Parameter p in report.Parameters) p.Visible = false;
                        switch (input.Format)
                        {
                            case "pdf": report.ExportToPdf(ms); break;
                            case "html": report.ExportToHtml(ms, new DevExpress.XtraPrinting.HtmlExportOptions { EmbedImagesInHTML = true, TableLayout = true, ExportMode = DevExpress.XtraPrinting.HtmlExportMode.SingleFile }); break;
                            case "xlsx": report.ExportToXlsx(ms); break;
                            case "xls": report.ExportToXls(ms); break;
                            default: throw new ArgumentException();
                        }
                        bytes = ms.ToArray();
                    }
                // Branding re-opens the exported workbook and reads Snapshot for its header lines.
                if (input.Format == "xlsx" || input.Format == "xls") bytes = ReportExcelBranding.Apply(bytes, input.Format, input.Snapshot);
                if (input.Format == "pdf" && input.Copies > 1)
                {
                    if (input.Copies > 999) throw new ArgumentException();
                    using (var output = new DevExpress.Pdf.PdfDocumentProcessor())
                    using (var first = new MemoryStream(bytes))
                    using (var joined = new MemoryStream())
                    {
                        output.LoadDocument(first);
                        // The long cast keeps the product from overflowing; a 40-page report with
                        // 300 copies gives 12,000 pages and is rejected.
                        if ((long)output.Document.Pages.Count * input.Copies > 10000) throw new ArgumentException();
                        // Starting at 1 appends Copies - 1 duplicates to the loaded first copy, so
                        // Copies = 3 gives three copies.
                        for (int copy = 1; copy < input.Copies; copy++)
                            using (var part = new MemoryStream(bytes)) output.AppendDocument(part);
                        output.SaveDocument(joined);
                        bytes = joined.ToArray();
                    }
                }
                // The limit applies to raw bytes; the Base64 text written is about a third larger.
                if (bytes.Length > 60000000) throw new ArgumentException();
                Console.Write(JsonConvert.SerializeObject(new { ok = true, content = Convert.ToBase64String(bytes) }));
                return 0;
            }
            catch (Exception ex)
            {
                // Only ArgumentException messages, subclasses included, reach the caller; any
                // other failure gets a fixed generic message plus the exception type name.
                Console.Write(JsonConvert.SerializeObject(new { ok = false, error = ex is ArgumentException ? ex.Message : "ERP rapor çıktısı oluşturulamadı.", type = ex.GetType().Name }));
                return 1;
            }
        }
    }
}
