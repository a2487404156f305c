/*
 * Turns a JSON report snapshot holding columns and items arrays into tabular output. Table builds
 * a typed DataTable from the column metadata, and Create returns xlsx bytes: non-official
 * snapshots go through AccountingWorkspaceData.Workbook, with a sheet rename in invoice-tax mode,
 * while official ones are written into the invoice-tax-template.xls found in the given directory.
 */
using DevExpress.Spreadsheet;
using global::System;
using global::System.Data;
using global::System.Globalization;
using global::System.IO;
using global::System.Linq;
using Newtonsoft.Json.Linq;
namespace Quantum.ReportDesigner
{
    public static class InvoiceTaxWorkbook
    {
        public static DateTime Date(JToken token)
        {
            // Tokens the JSON reader already typed as dates are used as is; strings are parsed
            // with invariant culture and round-trip kind, keeping a UTC or offset marker.
            return token.Type == JTokenType.Date ? token.Value<DateTime>() : DateTime.Parse(token.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        public static DataTable Table(JObject snapshot)
        {
            var table = new DataTable("FaturaVergiRaporu");
            // A true numeric flag wins over format date; every other column becomes string.
            foreach (JObject column in (JArray)snapshot["columns"]) table.Columns.Add((string)column["field"], (bool?)column["numeric"] == true ? typeof(decimal) : (string)column["format"] == "date" ? typeof(DateTime) : typeof(string));
            foreach (JObject item in (JArray)snapshot["items"])
            {
                DataRow row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    JToken value = item[column.ColumnName];
                    // Missing or null values leave the field DBNull; decimals are parsed from the
                    // JValue's invariant string, so a JSON 1234.5 reads the same under any server
                    // culture.
                    if (value != null && value.Type != JTokenType.Null) row[column] = column.DataType == typeof(decimal) ? decimal.Parse(((JValue)value).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : column.DataType == typeof(DateTime) ? Date(value) : value.ToString();
                }
                table.Rows.Add(row);
            }
            return table;
        }
        public static byte[] Create(JObject snapshot, string directory)
        {
            if ((bool?)snapshot["official"] != true)
            {
                // Other modes return the workspace workbook bytes unchanged.
                if ((string)snapshot["mode"] != "invoice-tax") return AccountingWorkspaceData.Workbook(snapshot);
                using (var workbook = new Workbook())
                {
                    workbook.LoadDocument(AccountingWorkspaceData.Workbook(snapshot), DocumentFormat.Xlsx);
                    Worksheet sheet = workbook.Worksheets[0];
                    // An explicit worksheetName wins; otherwise the title depends on whether any
                    // column has the field Tur.
                    sheet.Name = (string)snapshot["worksheetName"] ?? (((JArray)snapshot["columns"]).Any(c => (string)c["field"] == "Tur") ? "Fatura Matrah Raporu" : "İndirilecek KDV Listesi");
                    using (var stream = new MemoryStream()) { workbook.SaveDocument(stream, DocumentFormat.Xlsx); return stream.ToArray(); }
                }
            }
            using (var workbook = new Workbook())
            {
                // The template is read as legacy xls, but the result is saved as xlsx.
                workbook.LoadDocument(Path.Combine(directory, "invoice-tax-template.xls"), DocumentFormat.Xls);
                Worksheet sheet = workbook.Worksheets[0];
                JArray columns = (JArray)snapshot["columns"], items = (JArray)snapshot["items"];
                // Cell indices are zero-based, so the first item lands in row index 4 (sheet row
                // 5) and the first column in index 1 (column B), leaving the template rows above
                // and column A as they are.
                int row = 4;
                foreach (JObject item in items)
                {
                    for (int col = 0; col < columns.Count; col++)
                    {
                        string field = (string)columns[col]["field"];
                        JToken value = item[field];
                        Cell cell = sheet.Cells[row, col + 1];
                        if (value == null || value.Type == JTokenType.Null) cell.Value = CellValue.Empty;
                        else if ((bool?)columns[col]["numeric"] == true && decimal.TryParse((value as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)) { cell.SetValue(number); cell.NumberFormat = "#,##0.00"; }
                        else cell.SetValue(value.ToString());
                    }
                    row++;
                }
                sheet.ActiveView.Orientation = PageOrientation.Landscape;
                sheet.PrintOptions.FitToPage = true;
                // FitToWidth 1 with FitToHeight 0 fits all columns onto one page width while rows
                // run over as many pages as needed.
                sheet.PrintOptions.FitToWidth = 1;
                sheet.PrintOptions.FitToHeight = 0;
                using (var stream = new MemoryStream()) { workbook.SaveDocument(stream, DocumentFormat.Xlsx); return stream.ToArray(); }
            }
        }
    }
}
