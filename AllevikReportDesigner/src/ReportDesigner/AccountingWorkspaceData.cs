/*
 * Loads a saved accounting report snapshot from JSON, turns it into a typed DataTable for pivot
 * analysis or into an XLSX workbook, and stores and restores pivot grid layouts. Read parses the
 * snapshot file, and Table and Workbook then read the same "mode", "items" and "columns"
 * properties from it. Layout bytes are read and written under one shared lock, with each write
 * staged in a temporary file. LoadPivot passes the layout through PivotXmlPolicy before parsing
 * it, restores field expression bindings, and then hands the document to PivotXmlAdapter.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using DevExpress.Spreadsheet;
using DevExpress.Web.ASPxPivotGrid;
using Quantum.Shared;

namespace Quantum.ReportDesigner
{
    public static class AccountingWorkspaceData
    {
        /// <summary>
        /// One static lock for every layout path, so reads and writes of any layout file in this
        /// process run one at a time.
        /// </summary>
        private static readonly object LayoutGate = new object();

        /// <summary>
        /// Any snapshot property with one of these names becomes a decimal column in Table,
        /// whatever the mode; the Contains match is case-sensitive.
        /// </summary>
        public static readonly string[] DecimalFields =
        {
            "Borc", "Alacak", "Bakiye", "BorcBakiyesi", "AlacakBakiyesi",
            "DovizBorc", "DovizAlacak", "DovizBakiye", "DovizTutari", "DovizKuru", "Tutar"
        };

        public static byte[] ReadLayout(string path)
        {
            lock (LayoutGate)
            {
                return File.ReadAllBytes(path);
            }
        }

        public static void WriteLayout(string path, byte[] bytes)
        {
            lock (LayoutGate)
            {
                // The temporary file sits beside the target, so Replace or Move stays on the same
                // volume, and the GUID keeps it from clashing with any leftover temporary file.
                string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporaryPath, bytes);
                    // File.Replace needs an existing destination, so the first save of a layout
                    // uses Move instead.
                    if (File.Exists(path))
                        File.Replace(temporaryPath, path, null);
                    else
                        File.Move(temporaryPath, path);
                }
                finally
                {
                    // After a successful swap the temporary name no longer exists; after a failure
                    // the partial file is removed and the original layout is left as it was.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
            }
        }

        public static JObject Read(string directory)
        {
            string file = Path.Combine(directory, "snapshot.json");
            // The limit is 100,000,000 bytes, checked on the file length before any text is
            // loaded.
            const long maxSize = 100000000L;
            if (new FileInfo(file).Length > maxSize)
                throw new InvalidOperationException("Rapor verisi boyut sınırını aşıyor.");
            return JObject.Parse(File.ReadAllText(file));
        }

        public static DataTable Table(JObject snapshot)
        {
            DataTable table = new DataTable("Muhasebe");
            // In analytic mode these columns are created first with fixed types and order, so they
            // exist even when no item carries them.
            if ((string)snapshot["mode"] == "analytic")
            {
                foreach (string name in new[] { "HesapKodu", "HesapAdi", "KebirKodu" })
                    table.Columns.Add(name, typeof(string));
                foreach (string name in new[] { "Ay", "Yil" })
                    table.Columns.Add(name, typeof(int));
                foreach (string name in new[] { "Borc", "Alacak" })
                    table.Columns.Add(name, typeof(decimal));
                table.Columns.Add("Tarih", typeof(DateTime));
            }
            // The first pass builds the union of property names across all rows, so a name first
            // seen in a later row still gets a column. Types are decimal for DecimalFields,
            // DateTime for "Tarih" only in analytic mode, int for the listed id and period names,
            // and string otherwise. In ledger mode "Tarih" therefore becomes a string column.
            JArray rows = (JArray)snapshot["items"];
            foreach (JObject row in rows)
                foreach (JProperty property in row.Properties())
                    if (!table.Columns.Contains(property.Name))
                        table.Columns.Add(property.Name, DecimalFields.Contains(property.Name) ? typeof(decimal)
                            : property.Name == "Tarih" && (string)snapshot["mode"] == "analytic" ? typeof(DateTime)
                            : new[] { "Ay", "Yil", "Id", "FisId", "Turu", "Durumu", "HesapId" }.Contains(property.Name)
                                ? typeof(int) : typeof(string));
            foreach (JObject row in rows)
            {
                DataRow target = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    // A missing property and a JSON null both leave the cell as DBNull.
                    JToken token = row[column.ColumnName];
                    if (token == null || token.Type == JTokenType.Null) continue;
                    // A decimal value that does not parse under the invariant culture throws,
                    // which aborts the whole table.
                    if (column.DataType == typeof(decimal))
                        target[column] = decimal.Parse(((JValue)token).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    else if (column.DataType == typeof(DateTime))
                        target[column] = InvoiceTaxWorkbook.Date(token);
                    else if (column.DataType == typeof(int))
                    {
                        int value;
                        // Unlike decimals, an int value that fails to parse is skipped silently
                        // and the cell stays DBNull.
                        if (int.TryParse(token.ToString(), out value)) target[column] = value;
                    }
                    else target[column] = token.ToString();
                }
                table.Rows.Add(target);
            }
            return table;
        }

        public static byte[] Workbook(JObject snapshot)
        {
            using (Workbook workbook = new Workbook())
            {
                Worksheet sheet = workbook.Worksheets[0];
                sheet.Cells.NumberFormat = "#,##0.00";
                sheet.Name = (string)snapshot["mode"] == "ledger" ? "Muavin Raporu" : "Mizan Raporu";
                JArray columns = (JArray)snapshot["columns"];
                // rowIndex is captured by the writeRow closure. Each call fills one sheet row and
                // then advances it, so the order of the calls is the row order.
                int rowIndex = 0;
                JArray rows = (JArray)snapshot["items"];
                Action<JObject, bool> writeRow = delegate (JObject row, bool header)
                {
                    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        string field = (string)columns[columnIndex]["field"];
                        JToken token = row[field];
                        Cell target = sheet.Cells[rowIndex, columnIndex];
                        if (token != null && token.Type != JTokenType.Null)
                        {
                            decimal number;
                            // A cell becomes a number only in a data row of a column flagged
                            // numeric whose value parses; for example "1,234.50" becomes 1234.50.
                            // Other values fall through to the date check or are written as text.
                            if (!header && (bool?)columns[columnIndex]["numeric"] == true
                                && decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Number,
                                    CultureInfo.InvariantCulture, out number))
                            {
                                target.SetValue(number);
                                target.NumberFormat = "#,##0.00";
                            }
                            else if (!header && (string)columns[columnIndex]["format"] == "date")
                            {
                                target.SetValue(InvoiceTaxWorkbook.Date(token));
                                target.NumberFormat = "dd.mm.yyyy";
                            }
                            else
                                target.SetValue(token.ToString());
                            // Styling applies only to cells that have a value: header rows, total
                            // rows, and, for legacy styled snapshots, rows marked Bold.
                            if (header || (bool?)row["ToplamSatiri"] == true
                                || ((bool?)snapshot["legacyStyledTable"] == true && (string)row["YaziTipi"] == "Bold"))
                            {
                                target.Font.Bold = true;
                                target.Font.Color = Color.Red;
                            }
                        }
                    }
                    rowIndex++;
                };
                // A field-to-title map, used as the column header row and cloned for the header
                // that follows each carry row.
                JObject titles = new JObject();
                foreach (JObject column in columns)
                    titles[(string)column["field"]] = (string)column["title"];
                // Ledger and legacy styled snapshots get no header at the top; a ledger gets its
                // headers from carry rows.
                if ((string)snapshot["mode"] != "ledger" && (bool?)snapshot["legacyStyledTable"] != true)
                    writeRow(titles, true);
                foreach (JObject row in rows)
                    if ((string)row["Kind"] == "carry")
                    {
                        // Each carry row writes three rows: a caption row, the carry values, and a
                        // column header with Tarih and Aciklama retitled. Only columns whose field
                        // matches one of these keys get caption text.
                        writeRow(new JObject { { "Tarih", "Hesap Kodu" }, { "Aciklama", "Hesap Adı" }, { "Borc", "Devir Borç" }, { "Alacak", "Devir Alacak" }, { "Bakiye", "Devir Bakiyesi" } }, true);
                        writeRow(row, false);
                        JObject header = (JObject)titles.DeepClone();
                        header["Tarih"] = "Tarih";
                        header["Aciklama"] = "Açıklama";
                        writeRow(header, true);
                    }
                    else
                        writeRow(row, false);
                for (int index = 0; index < columns.Count; index++)
                    sheet.Columns[index].WidthInCharacters = (string)columns[index]["field"] == "Aciklama" ? 60 : 20;
                for (int index = 0; index < columns.Count; index++)
                    if ((bool?)columns[index]["visible"] == false)
                        sheet.Columns[index].Visible = false;
                sheet.ActiveView.Orientation = PageOrientation.Landscape;
                sheet.PrintOptions.FitToPage = true;
                sheet.PrintOptions.FitToWidth = 1;
                // A FitToHeight of 0 leaves the page count in height open while the width fits on
                // one page.
                sheet.PrintOptions.FitToHeight = 0;
                using (MemoryStream stream = new MemoryStream())
                {
                    // The document is saved into the stream before the using block disposes the
                    // workbook.
                    workbook.SaveDocument(stream, DocumentFormat.Xlsx);
                    return stream.ToArray();
                }
            }
        }
        public static byte[] ValidateLayout(byte[] data)
        {
            return PivotXmlPolicy.Validate(data);
        }

        public static void LoadPivot(ASPxPivotGrid pivot, byte[] data)
        {
            // The bytes returned by the policy are not used here; the original data is what gets
            // parsed below.
            ValidateLayout(data);
            XDocument document;
            using (MemoryStream stream = new MemoryStream(data))
                document = XDocument.Load(stream);
            // A missing application attribute counts as "PivotGrid". Only the three names below
            // are accepted.
            string application = (string)document.Root.Attribute("application") ?? "PivotGrid";
            if (application != "PivotGrid" && application != "PivotGridControl" && application != "ASPxPivotGrid")
                throw new ArgumentException("ERP pivot XML uygulama türü geçersiz.");
            // The layout XML marks its parts with a name attribute rather than with element names,
            // so fields are found by that attribute.
            XElement fields = document.Root.Elements().FirstOrDefault(element => (string)element.Attribute("name") == "Fields");
            if (fields != null)
                foreach (XElement field in fields.Elements())
                {
                    XElement key = field.Elements().FirstOrDefault(element => (string)element.Attribute("name") == "FieldName");
                    if (key == null) continue;
                    // Matching on FieldName is exact. An unmatched field is added with an ID built
                    // from the current count; with three existing fields it becomes "restored3".
                    PivotGridField target = pivot.Fields.Cast<PivotGridField>().FirstOrDefault(fieldItem => fieldItem.FieldName == key.Value);
                    if (target == null)
                    {
                        target = new PivotGridField { FieldName = key.Value, Caption = key.Value, ID = "restored" + pivot.Fields.Count };
                        pivot.Fields.Add(target);
                    }
                    XElement binding = field.Elements().FirstOrDefault(element => (string)element.Attribute("name") == "DataBinding");
                    XElement expression = binding == null ? null : binding.Elements().FirstOrDefault(element => (string)element.Attribute("name") == "Expression");
                    // The binding is replaced only when the layout has an expression; otherwise
                    // the field keeps its current binding.
                    if (expression != null)
                        target.DataBinding = new ExpressionDataBinding { Expression = expression.Value };
                }
            // Applied last, after any missing fields have been added to the grid.
            PivotXmlAdapter.Apply(pivot, document);
        }
    }
}
