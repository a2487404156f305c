/*
 * Adds a report information banner above the data and a styled footer below it on every worksheet
 * of an exported Excel report, then saves in the format it was loaded in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DevExpress.Spreadsheet;

namespace Quantum.ReportRuntime
{
    public static class ReportExcelBranding
    {
        public static byte[] Apply(byte[] bytes, string format, Snapshot snapshot)
        {
            using (var workbook = new Workbook())
            using (var source = new MemoryStream(bytes))
            using (var output = new MemoryStream())
            {
                var documentFormat = format == "xls" ? DocumentFormat.Xls : DocumentFormat.Xlsx;
                workbook.LoadDocument(source, documentFormat);
                // Without ExcelInfo the banner holds one line with the report class.
                var info = snapshot.ExcelInfo ?? new Dictionary<string, string>{{"Rapor", snapshot.ReportClass}};
                foreach (var worksheet in workbook.Worksheets)
                {
                    var used=worksheet.GetUsedRange();
                    // Read before rows are inserted; this width bounds both the merged banner rows
                    // and the footer range.
                    var lastColumn=used.RightColumnIndex;
                    // One row per info entry plus a blank row separating the banner from the data.
                    int bannerRows=info.Count + 1;
                    worksheet.Rows.Insert(0, bannerRows);
                    // Her çalışma tablosunun başına rapor bilgileri eklenir.
                    int row=0;
                    foreach(var item in info)
                    {
                        var range=worksheet.Range.FromLTRB(0,row,lastColumn,row);
                        // A single-column sheet skips the merge, as the range would be one cell.
                        if(lastColumn>0) RangeExtensions.Merge(range);
                        worksheet.Cells[row,0].Value=item.Key + ": " + item.Value;
                        range.Font.Bold=true;
                        range.Alignment.WrapText=true; RangeExtensions.AutoFitRows(range);
                        row++;
                    }
                    // Adding 2 leaves one empty row: with data in rows 0-9 and 2 info entries,
                    // data ends at row 12 after insertion and the footer lands on row 14.
                    int footer=worksheet.GetUsedRange().BottomRowIndex + 2;
                    var footerRange=worksheet.Range.FromLTRB(0,footer,lastColumn,footer);
                    footerRange.FillColor=Color.FromArgb(247,250,252);
                    footerRange.Font.Name="Aptos"; footerRange.Font.Size=9; footerRange.Font.Italic=true; footerRange.Font.Bold=false; footerRange.Font.Color=Color.FromArgb(84,115,129);
                    footerRange.Borders.TopBorder.LineStyle=BorderLineStyle.Thin; footerRange.Borders.TopBorder.Color=Color.FromArgb(212,228,234); footerRange.Alignment.Vertical=SpreadsheetVerticalAlignment.Center;
                    worksheet.Cells[footer,0].Value="Quantum ERP";
                    worksheet.Rows[footer].Height=83.333f;
                    // The credit goes in the last column only when there are several columns, so
                    // it never overwrites the label in column 0.
                    if(lastColumn>0)
                    {
                        var credit=worksheet.Cells[footer,lastColumn]; credit.Value="Örnek Yazılım"; credit.Font.Size=8; credit.Font.Color=Color.FromArgb(131,151,161); credit.Alignment.Horizontal=SpreadsheetHorizontalAlignment.Right;
                    }
                }
                workbook.SaveDocument(output, documentFormat);
                return output.ToArray();
            }
        }
    }
}
