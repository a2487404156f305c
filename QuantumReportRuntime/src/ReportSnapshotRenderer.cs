/*
 * Turns a snapshot of named tables, with typed columns and JSON-valued rows, into report data and
 * attaches it to a DevExpress report. Bind builds a DataSet through Data and hands it to the
 * report, its top-level detail report bands, pivot grids and charts. BindDesigner builds a JSON
 * data source instead, with a schema taken from that same DataSet. Both paths first adjust certain
 * calculated fields, then apply a band visibility rule and N2 number formatting. Create loads an
 * XML layout and binds it, and Template produces such layout bytes from a report class loaded out
 * of an executable.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UI.PivotGrid;
using DevExpress.XtraCharts;
using DevExpress.XtraPivotGrid;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quantum.ReportRuntime
{
    public static class ReportSnapshotRenderer
    {
        /// <summary>
        /// Acts only on the LotReport data set with member TabloLotYazdirma. A field matches when
        /// its name matches and its expression, with all whitespace removed, equals a known
        /// QuantumErpSqlOkuStr call; both comparisons ignore case. A matching SAÇTİPİ becomes
        /// [SacTipi], and a matching LOTNO is removed.
        /// </summary>
        static void LotFields(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "LotReport" || snapshot.DataMember != "TabloLotYazdirma")
                return;
            // ToArray copies the fields first because the loop may remove entries from
            // report.CalculatedFields.
            foreach (var field in report.CalculatedFields.Cast<CalculatedField>().ToArray())
            {
                // A null expression becomes empty, so it matches neither pattern.
                var expr = System.Text.RegularExpressions.Regex.Replace(field.Expression ?? "", @"\s+", "");
                if (field.Name.Equals("SAÇTİPİ", System.StringComparison.OrdinalIgnoreCase) && expr.Equals("QuantumErpSqlOkuStr('selectSacTipifromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", System.StringComparison.OrdinalIgnoreCase))
                    field.Expression = "[SacTipi]";
                if (field.Name.Equals("LOTNO", System.StringComparison.OrdinalIgnoreCase) && expr.Equals("QuantumErpSqlOkuStr('selectLOTNOfromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", System.StringComparison.OrdinalIgnoreCase))
                    report.CalculatedFields.Remove(field);
            }
        }

        /// <summary>
        /// For RiskOnayFormu only, the first detail band loses all its expression bindings and gets
        /// one rule: Tutar -3 or 0 hides the band, and 12.5 shows it.
        /// </summary>
        static void RiskDetail(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "RiskOnayFormu")
                return;
            var detail = report.Bands.OfType<DetailBand>().FirstOrDefault();
            if (detail != null)
            {
                detail.ExpressionBindings.Clear();
                detail.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "Iif([Tutar] <= 0, False, True)"));
            }
        }

        /// <summary>
        /// The schema comes from the DataSet columns, so each JSON property has the .NET type Data
        /// maps for it. The values come from DesignerJson.
        /// </summary>
        public static void BindDesigner(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            var schema = new DevExpress.DataAccess.Json.JsonSchemaNode("root", true, DevExpress.DataAccess.Json.JsonNodeType.Object);
            // The DataSet is used only for the schema and for Formats, and it is disposed before
            // the JSON source is built.
            using (var data = Data(snapshot))
            {
                foreach (DataTable table in data.Tables)
                {
                    var node = new DevExpress.DataAccess.Json.JsonSchemaNode(table.TableName, true, DevExpress.DataAccess.Json.JsonNodeType.Array);
                    foreach (DataColumn column in table.Columns)
                        node.Nodes.Add(new DevExpress.DataAccess.Json.JsonSchemaNode(column.ColumnName, true, DevExpress.DataAccess.Json.JsonNodeType.Property, column.DataType));
                    // The nested PaketListesiDetay array mirrors the arrays DesignerJson writes
                    // into each PaketlemeListesi row. This requires the snapshot to include a
                    // PaketlemeDetaylari table.
                    if (snapshot.DataSetName == "WarehousePackages" && table.TableName == "PaketlemeListesi")
                    {
                        var detail = new DevExpress.DataAccess.Json.JsonSchemaNode("PaketListesiDetay", true, DevExpress.DataAccess.Json.JsonNodeType.Array);
                        foreach (DataColumn column in data.Tables["PaketlemeDetaylari"].Columns)
                            detail.Nodes.Add(new DevExpress.DataAccess.Json.JsonSchemaNode(column.ColumnName, true, DevExpress.DataAccess.Json.JsonNodeType.Property, column.DataType));
                        node.Nodes.Add(detail);
                    }
                    schema.Nodes.Add(node);
                }
                Formats(report, data);
            }
            var source = new DevExpress.DataAccess.Json.JsonDataSource { Name = snapshot.DataSetName, JsonSource = new DevExpress.DataAccess.Json.CustomJsonSource(DesignerJson(snapshot)), Schema = schema };
            source.Fill();
            report.DataSource = source;
            report.DataMember = snapshot.DataMember;
            foreach (var grid in report.AllControls<XRPivotGrid>())
                grid.DataSource = source;
            foreach (var chart in report.AllControls<XRChart>())
                chart.DataSource = source;
            RiskDetail(report, snapshot);
        }

        /// <summary>
        /// Serializes one JSON object keyed by table name, with each value holding that table's
        /// rows. ToDictionary throws if two tables share a name.
        /// </summary>
        static string DesignerJson(Snapshot snapshot)
        {
            var tables = snapshot.Tables.ToDictionary(t => t.Name, t => (object)t.Rows);
            // For WarehousePackages, each package row is copied and given the detail rows whose
            // PaketId text equals its Id text, so Id 7 collects the rows with PaketId 7. Single
            // throws unless exactly one table has each name.
            if (snapshot.DataSetName == "WarehousePackages")
                tables["PaketlemeListesi"] = snapshot.Tables.Single(t => t.Name == "PaketlemeListesi").Rows
                    .Select(row => { var value = row.ToDictionary(p => p.Key, p => (object)p.Value); value["PaketListesiDetay"] = snapshot.Tables.Single(t => t.Name == "PaketlemeDetaylari").Rows.Where(d => d["PaketId"].ToString() == row["Id"].ToString()).ToArray(); return value; }).ToArray();
            return JsonConvert.SerializeObject(tables);
        }

        /// <summary>
        /// Builds one DataTable per snapshot table, declaring column types from their names and
        /// then filling rows from the JSON values.
        /// </summary>
        public static DataSet Data(Snapshot snapshot)
        {
            var set = new DataSet(snapshot.DataSetName);
            // The DataSet locale governs string comparison in its tables, such as sorting and
            // filtering.
            set.Locale = CultureInfo.GetCultureInfo("tr-TR");
            foreach (var table in snapshot.Tables)
            {
                var dt = new DataTable(table.Name);
                foreach (var column in table.Columns)
                {
                    System.Type type;
                    switch (column.Type)
                    {
                        case "decimal": type = typeof(decimal); break;
                        case "double": type = typeof(double); break;
                        case "float": type = typeof(float); break;
                        // short is widened to int, and date is widened to DateTime. Any type name
                        // not listed throws.
                        case "int": case "short": type = typeof(int); break;
                        case "long": type = typeof(long); break;
                        case "dateTime": case "date": type = typeof(System.DateTime); break;
                        case "boolean": type = typeof(bool); break;
                        case "string": type = typeof(string); break;
                        case "base64Binary": type = typeof(byte[]); break;
                        default: throw new System.ArgumentException("Unsupported ERP column type.");
                    }
                    dt.Columns.Add(column.Name, type);
                }
                foreach (var values in table.Rows)
                {
                    var row = dt.NewRow();
                    // Each row key must be a declared column. Columns with no key in a row keep
                    // the new row's default value.
                    foreach (var pair in values)
                    {
                        if (!dt.Columns.Contains(pair.Key))
                            throw new System.ArgumentException("Unknown ERP report field.");
                        // A missing or JSON null value is stored as DBNull. Other tokens are
                        // converted to the column's type, so the token 3 in a decimal column
                        // becomes 3m.
                        row[pair.Key] = pair.Value == null || pair.Value.Type == JTokenType.Null ? (object)System.DBNull.Value : pair.Value.ToObject(dt.Columns[pair.Key].DataType);
                    }
                    dt.Rows.Add(row);
                }
                set.Tables.Add(dt);
            }
            // Relations.Add also creates unique and foreign-key constraints. It throws if parent
            // keys repeat or a child key has no parent. This relation's name matches the nested
            // schema node used in BindDesigner.
            if (snapshot.DataSetName == "WarehousePackages" && set.Tables.Contains("PaketlemeListesi") && set.Tables.Contains("PaketlemeDetaylari"))
                set.Relations.Add("PaketListesiDetay", set.Tables["PaketlemeListesi"].Columns["Id"], set.Tables["PaketlemeDetaylari"].Columns["PaketId"]);
            if (snapshot.DataSetName == "OnlineReconciliation" && set.Tables.Contains("CariMutabakat") && set.Tables.Contains("CariMutabakatDoviz"))
                set.Relations.Add("CariMutabakatDoviz", set.Tables["CariMutabakat"].Columns["CariKodu"], set.Tables["CariMutabakatDoviz"].Columns["CariKodu"]);
            return set;
        }

        /// <summary>
        /// The report keeps a reference to this DataSet, so it is not disposed here.
        /// </summary>
        public static void Bind(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            var data = Data(snapshot);
            report.DataSource = data;
            report.DataMember = snapshot.DataMember;
            // Only detail report bands directly under the report are visited. An empty DataMember
            // defaults to the report's own member.
            foreach (var child in report.Bands.OfType<DetailReportBand>())
            {
                child.DataSource = data;
                if (string.IsNullOrEmpty(child.DataMember))
                    child.DataMember = snapshot.DataMember;
            }
            foreach (var grid in report.AllControls<XRPivotGrid>())
                grid.DataSource = data;
            foreach (var chart in report.AllControls<XRChart>())
                chart.DataSource = data;
            RiskDetail(report, snapshot);
            Formats(report, data);
        }

        /// <summary>
        /// Chart labels always get N2, whatever the data types are. Pivot fields and labels get N2
        /// only when they refer to a decimal or double column.
        /// </summary>
        static void Formats(XtraReport report, DataSet data)
        {
            foreach (var chart in report.AllControls<XRChart>())
            {
                // The series template, each existing series and the Y axis of XY diagrams all
                // receive the same pattern.
                chart.SeriesTemplate.Label.TextPattern = "{V:N2}";
                foreach (Series series in chart.Series)
                    series.Label.TextPattern = "{V:N2}";
                var diagram = chart.Diagram as XYDiagram;
                if (diagram != null)
                    diagram.AxisY.Label.TextPattern = "{V:N2}";
            }
            // Aliases are rewritten first, so the label check below sees the rewritten
            // expressions.
            InvoiceHeaderAliases(report, data);
            // Only column names are collected, not their tables. A name counts as numeric if any
            // table has a decimal or double column with that name.
            var numbers = new HashSet<string>(data.Tables.Cast<DataTable>().SelectMany(t => t.Columns.Cast<DataColumn>()).Where(c => c.DataType == typeof(decimal) || c.DataType == typeof(double)).Select(c => c.ColumnName));
            foreach (var grid in report.AllControls<XRPivotGrid>())
                foreach (XRPivotGridField field in grid.Fields)
                    if (numbers.Contains(field.FieldName))
                        foreach (var format in new[] { field.CellFormat, field.ValueFormat, field.GrandTotalCellFormat })
                        {
                            format.FormatString = "N2";
                            format.FormatType = DevExpress.Utils.FormatType.Numeric;
                        }
            foreach (var label in report.AllControls<XRControl>().OfType<XRLabel>())
            {
                var binding = label.DataBindings.Cast<XRBinding>().FirstOrDefault(b => b.PropertyName == "Text");
                // && binds before ||, so either test is enough: the last dotted part of the Text
                // binding path, as in DataTableFaturaBaslik.net giving net, or a Text expression
                // containing [name] for a numeric column.
                bool numeric = binding != null && numbers.Contains(binding.DataMember.Split('.').Last()) || label.ExpressionBindings.Cast<ExpressionBinding>().Any(b => b.PropertyName == "Text" && numbers.Any(n => b.Expression.Contains("[" + n + "]")));
                if (numeric)
                {
                    if (binding != null)
                        binding.FormatString = "{0:N2}";
                    label.TextFormatString = "{0:N2}";
                    label.Summary.FormatString = "{0:N2}";
                }
            }
        }

        /// <summary>
        /// When the invoice header table exists, each expression binding on every control has its
        /// short header references renamed. For example, [DataTableFaturaBaslik.net] becomes
        /// [DataTableFaturaBaslik.nettoplam]. The closing bracket in the pattern stops net from
        /// matching inside a longer name. Legacy DataBindings are not touched.
        /// </summary>
        static void InvoiceHeaderAliases(XtraReport report, DataSet data)
        {
            if (!data.Tables.Contains("DataTableFaturaBaslik"))
                return;
            var aliases = new Dictionary<string, string> { { "brut", "bruttoplam" }, { "isk", "isktoplam" }, { "net", "nettoplam" }, { "kdv", "kdvtoplam" }, { "genel", "geneltoplam" } };
            foreach (var control in report.AllControls<XRControl>())
                foreach (ExpressionBinding binding in control.ExpressionBindings)
                    foreach (var alias in aliases)
                        binding.Expression = binding.Expression.Replace("[DataTableFaturaBaslik." + alias.Key + "]", "[DataTableFaturaBaslik." + alias.Value + "]");
        }

        /// <summary>
        /// If loading or binding fails, the new report is disposed and the exception is rethrown.
        /// On success, the caller owns the report.
        /// </summary>
        public static XtraReport Create(byte[] layout, Snapshot snapshot)
        {
            var report = new XtraReport();
            try { using (var stream = new MemoryStream(layout)) report.LoadLayoutFromXml(stream, false); Bind(report, snapshot); return report; }
            catch { report.Dispose(); throw; }
        }

        /// <summary>
        /// The class name must be one of the fifteen names listed here, or the method throws.
        /// </summary>
        public static byte[] Template(string executable, string className)
        {
            if (!new[] { "XtraReportAyrintiliTahsiledilecekler", "XtraReportAyrintiliOdeneceklercekler", "XtraReportKasaDurumu", "XtraReportKasaIslemFisi", "XtraReportKasaBakiye", "XtraReportCariExtre", "XtraReportCariHesapMutabakat", "XtraReportCariHesapBaBsMutabakat", "XtraReportMalzemeEtiket", "XtraReportMalzemeListesi", "XtraReportStokDurumRaporu", "XtraReportStokDurumRaporuKategori", "XtraReportLotYazdir", "XtraReportFatura", "XtraReportSiparis" }.Contains(className))
                throw new System.ArgumentException("Unknown ERP template.");
            var directory = Path.GetDirectoryName(executable);
            // Dependencies are resolved by simple name plus .dll from the executable's directory.
            // The handler returns null when that file is absent.
            System.AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
                var dependency = Path.Combine(directory, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(dependency) ? Assembly.LoadFrom(dependency) : null;
            };
            var assembly = Assembly.LoadFrom(executable);
            // Lot printing lives under ModulDepo and the two Ayrintili reports under Raporlar, so
            // XtraReportFatura resolves to ObroTia.XtraReportFatura. The true argument makes a
            // missing type throw.
            var type = assembly.GetType("ObroTia." +
                (className == "XtraReportLotYazdir" ? "ModulDepo." : className == "XtraReportAyrintiliTahsiledilecekler" || className == "XtraReportAyrintiliOdeneceklercekler" ? "Raporlar." : "") + className, true);
            using (var report = (XtraReport)System.Activator.CreateInstance(type))
            using (var stream = new MemoryStream())
            {
                // The data source is cleared before saving, so the saved layout carries no data,
                // and Create binds it later.
                report.DataSource = null;
                report.SaveLayoutToXml(stream);
                return stream.ToArray();
            }
        }
    }
}
