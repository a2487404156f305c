/*
 * Turns chart point data into a PNG image and converts workbooks between XLS and XLSX, each method
 * taking and returning whole files as byte arrays. The methods share no fields, but Xlsx sets the
 * process-wide data-resource access rules before it loads a workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using DevExpress.Drawing;
using DevExpress.XtraCharts;
using DevExpress.Spreadsheet;
using DevExpress.Security.Resources;

namespace Quantum.ReportRuntime
{
    /// <summary>
    /// Points that share a Series string form one series; Argument labels the category and Value is
    /// cast to double when plotted.
    /// </summary>
    public sealed class PivotChartPoint
    {
        public string Series;
        public string Argument;
        public decimal Value;
    }

    public sealed class PivotChartInput
    {
        public string Type;
        public string Title;
        public PivotChartPoint[] Points;
    }

    public static class PivotChartRenderer
    {
        /// <summary>
        /// Validates the input, builds an off-screen chart with one series per distinct Series
        /// value and returns it exported as PNG.
        /// </summary>
        public static byte[] Render(PivotChartInput input)
        {
            if (input == null || input.Points == null || input.Points.Length > 2000 || !Enum.IsDefined(typeof(ViewType), input.Type)) throw new ArgumentException("Grafik verisi veya türü geçersiz.");
            using (var chart = new ChartControl { Width = 1100, Height = 420, BackColor = Color.White })
            {
                chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
                // GroupBy keeps first-appearance order: points (A,x), (B,x), (A,y) yield series A
                // with x and y, then series B.
                foreach (var group in input.Points.GroupBy(p => p.Series))
                {
                    var series = new Series(group.Key, (ViewType)Enum.Parse(typeof(ViewType), input.Type));
                    foreach (var point in group) series.Points.Add(new SeriesPoint(point.Argument, new double[] { (double)point.Value }));
                    chart.Series.Add(series);
                }
                chart.Titles.Add(new ChartTitle { Text = input.Title ?? "Pivot Raporu", Font = new Font("Segoe UI", 12F) });
                using (var stream = new MemoryStream())
                {
                    chart.ExportToImage(stream, DXImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        public static byte[] Xlsx(byte[] input)
        {
            // The 4-byte minimum guarantees that the header bytes read next exist.
            if (input == null || input.Length < 4 || input.Length > 16000000)
                throw new ArgumentException("Excel dosyası geçersiz veya çok büyük.");
            // Two header bytes choose the load format, one signature for Xlsx and another for Xls;
            // anything else is rejected before a workbook is created.
            var format = input[0] == 80 && input[1] == 75 ? DocumentFormat.Xlsx : input[0] == 208 && input[1] == 207 ? DocumentFormat.Xls : DocumentFormat.Undefined;
            if (format == DocumentFormat.Undefined) throw new ArgumentException("XLS veya XLSX çalışma tablosu seçin.");
            // Çalışma kitabının dizin ve URL kaynaklarına erişimi engellenir.
            AccessSettings.DataResources.SetRules(new DirectoryAccessRule(AccessPermission.Deny), new UrlAccessRule(AccessPermission.Deny));
            using (var workbook = new Workbook())
            using (var source = new MemoryStream(input))
            using (var output = new MemoryStream())
            {
                workbook.LoadDocument(source, format);
                // Always saving as Xlsx converts Xls input and re-writes Xlsx input.
                workbook.SaveDocument(output, DocumentFormat.Xlsx);
                return output.ToArray();
            }
        }

        public static byte[] Xls(byte[] xlsx)
        {
            if (xlsx == null || xlsx.Length > 16000000) throw new ArgumentException("Excel dosyası çok büyük.");
            using (var workbook = new Workbook())
            using (var source = new MemoryStream(xlsx))
            using (var output = new MemoryStream())
            {
                workbook.LoadDocument(source, DocumentFormat.Xlsx);
                // Every sheet is checked before saving, so one sheet with, say, 70,000 rows fails
                // the whole conversion and no output is produced.
                foreach (var worksheet in workbook.Worksheets)
                {
                    var range = worksheet.GetUsedRange();
                    if (range.RowCount > 65536 || range.ColumnCount > 256) throw new ArgumentException("Excel 2003 sınırı 65.536 satır / 256 sütundur. Excel 2010 biçimini kullanın; kısmi çıktı üretilmedi.");
                }
                workbook.SaveDocument(output, DocumentFormat.Xls);
                return output.ToArray();
            }
        }
    }
}
