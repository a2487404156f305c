using ClosedXML.Excel;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Writes a report snapshot straight to an xlsx workbook, without a layout: one sheet per table, the ExcelInfo
/// lines on top, then the column names and the rows.
/// </summary>
internal static class ReportDataWorkbook
{
    internal static byte[] Write(ReportDataSnapshot snapshot)
    {
        using var workbook = new XLWorkbook();
        foreach (var table in snapshot.Tables)
        {
            // Sheet names are at most 31 characters and unique within the workbook.
            var name = table.Name.Length > 31 ? table.Name[..31] : table.Name;
            var sheet = workbook.Worksheets.Add(workbook.Worksheets.Contains(name) ? name[..Math.Min(name.Length, 28)] + "_" + (workbook.Worksheets.Count + 1) : name);
            var line = 1;
            foreach (var (key, value) in snapshot.ExcelInfo ?? new Dictionary<string, string>()) { sheet.Cell(line, 1).Value = key; sheet.Cell(line++, 2).Value = value; }
            if (line > 1) line++;
            for (var c = 0; c < table.Columns.Count; c++) sheet.Cell(line, c + 1).Value = table.Columns[c].Name;
            sheet.Row(line).Style.Font.Bold = true;
            foreach (var row in table.Rows)
            {
                line++;
                for (var c = 0; c < table.Columns.Count; c++)
                    sheet.Cell(line, c + 1).Value = row.GetValueOrDefault(table.Columns[c].Name) switch
                    {
                        null or DBNull or byte[] => Blank.Value,
                        DateTime d => d, DateOnly d => d.ToDateTime(TimeOnly.MinValue), bool b => b,
                        decimal or double or float or int or long or short or byte => Convert.ToDouble(row[table.Columns[c].Name]),
                        var v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
                    };
            }
        }
        if (workbook.Worksheets.Count == 0) workbook.Worksheets.Add("Rapor");
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
