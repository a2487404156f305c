/*
 * Turns a snapshot of typed tables into report data and applies fixed adjustments to report
 * layouts. Data builds a tr-TR DataSet from the snapshot and adds relations for two known dataset
 * names. Bind attaches that DataSet to the report, detail report bands, pivots and charts.
 * BindDesigner instead builds a JSON source whose schema comes from the same DataSet, with nested
 * package details. Both run the lot-field rewrite first, then the risk-row visibility rule and the
 * two-decimal formatting. Create loads a layout and binds it, while Template exports the layout of
 * one of a fixed list of report classes loaded from an executable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quantum.ReportRuntime
{
    public static class ReportSnapshotRenderer
    {
        /// <summary>
        /// Applies only to the LotReport dataset with member TabloLotYazdirma. A SAÇTİPİ calculated
        /// field with the known lookup expression is redirected to the SacTipi column, and a LOTNO
        /// field with the matching lookup is removed.
        /// </summary>
        private static void LotFields(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "LotReport" || snapshot.DataMember != "TabloLotYazdirma") return;
            // Iterates over an array copy so that removing a field does not break the enumeration.
            foreach (var f in report.CalculatedFields.Cast<CalculatedField>().ToArray())
            {
                // Whitespace is stripped and the comparison ignores case, so a spacing difference
                // in the stored expression still matches.
                var expression = Regex.Replace(f.Expression ?? "", @"\s+", "");
                if (string.Equals(f.Name, "SAÇTİPİ", StringComparison.OrdinalIgnoreCase) && string.Equals(expression, "QuantumErpSqlOkuStr('selectSacTipifromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", StringComparison.OrdinalIgnoreCase))
                    f.Expression = "[SacTipi]";
                if (string.Equals(f.Name, "LOTNO", StringComparison.OrdinalIgnoreCase) && string.Equals(expression, "QuantumErpSqlOkuStr('selectLOTNOfromTBL_DEPO_LOTURUNYERIwhereID='+[ID])", StringComparison.OrdinalIgnoreCase))
                    report.CalculatedFields.Remove(f);
            }
        }
        /// <summary>
        /// Replaces every expression binding on the first detail band with one that hides rows
        /// whose Tutar is at most zero. For example, a Tutar of 0 is hidden and a Tutar of 12.5 is
        /// printed.
        /// </summary>
        private static void RiskDetail(XtraReport report, Snapshot snapshot)
        {
            if (snapshot.DataSetName != "RiskOnayFormu") return;
            var detail = report.Bands.OfType<DetailBand>().FirstOrDefault();
            if (detail != null)
            {
                detail.ExpressionBindings.Clear();
                detail.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "Iif([Tutar] <= 0, False, True)"));
            }
        }

        /// <summary>
        /// The schema comes from the typed DataSet columns and the rows come from DesignerJson.
        /// Fill loads the rows before the source is assigned to the report, pivots and charts.
        /// </summary>
        public static void BindDesigner(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            var root = new DevExpress.DataAccess.Json.JsonSchemaNode("root", true, DevExpress.DataAccess.Json.JsonNodeType.Object);
            using (var data = Data(snapshot))
            {
                foreach (DataTable table in data.Tables)
                {
                    var node = new DevExpress.DataAccess.Json.JsonSchemaNode(table.TableName, true, DevExpress.DataAccess.Json.JsonNodeType.Array);
                    foreach (DataColumn column in table.Columns)
                        node.Nodes.Add(new DevExpress.DataAccess.Json.JsonSchemaNode(column.ColumnName, true, DevExpress.DataAccess.Json.JsonNodeType.Property, column.DataType));
                    // Nests a PaketListesiDetay array with the PaketlemeDetaylari columns inside
                    // PaketlemeListesi, matching the nesting built by DesignerJson. This requires
                    // the PaketlemeDetaylari table to be present.
                    if (snapshot.DataSetName == "WarehousePackages" && table.TableName == "PaketlemeListesi")
                    {
                        var pageNode = new DevExpress.DataAccess.Json.JsonSchemaNode("PaketListesiDetay", true, DevExpress.DataAccess.Json.JsonNodeType.Array);
                        foreach (DataColumn column in data.Tables["PaketlemeDetaylari"].Columns)
                            pageNode.Nodes.Add(new DevExpress.DataAccess.Json.JsonSchemaNode(column.ColumnName, true, DevExpress.DataAccess.Json.JsonNodeType.Property, column.DataType));
                        node.Nodes.Add(pageNode);
                    }
                    root.Nodes.Add(node);
                }
                // Formats runs while the temporary DataSet is still alive, because it needs the
                // DataSet's column types. The DataSet is disposed once the using block ends.
                Formats(report, data);
            }
            var jsonSource = new DevExpress.DataAccess.Json.CustomJsonSource(DesignerJson(snapshot));
            var source = new DevExpress.DataAccess.Json.JsonDataSource { Name = snapshot.DataSetName, JsonSource = jsonSource, Schema = root };
            source.Fill();
            report.DataSource = source;
            report.DataMember = snapshot.DataMember;
            foreach (var pivot in report.AllControls<DevExpress.XtraReports.UI.XRPivotGrid>())
                pivot.DataSource = source;
            foreach (var chart in report.AllControls<DevExpress.XtraReports.UI.XRChart>())
                chart.DataSource = source;
            RiskDetail(report, snapshot);
        }

        /// <summary>
        /// Produces a JSON object keyed by table name, each holding that table's rows. For
        /// WarehousePackages, each package row is copied and given the detail rows whose PaketId
        /// text equals its Id text. For example, Id 7 collects details with PaketId 7 or "7".
        /// </summary>
        private static string DesignerJson(Snapshot snapshot)
        {
            // Duplicate table names make ToDictionary throw.
            var data = snapshot.Tables.ToDictionary(t => t.Name, t => (object)t.Rows);
            if (snapshot.DataSetName == "WarehousePackages")
            {
                // Single throws unless exactly one table of each name exists. The detail table
                // also stays in the object as its own top-level entry.
                data["PaketlemeListesi"] = snapshot.Tables.Single(t => t.Name == "PaketlemeListesi").Rows.Select(row =>
                {
                    var value = row.ToDictionary(p => p.Key, p => (object)p.Value);
                    value["PaketListesiDetay"] = snapshot.Tables.Single(t => t.Name == "PaketlemeDetaylari").Rows
                        .Where(d => d["PaketId"].ToString() == row["Id"].ToString()).ToArray();
                    return value;
                }).ToArray();
            }
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Each column's type name maps to a CLR type: "short" widens to int, "date" and "dateTime"
        /// both become DateTime, and any other name throws. Columns a row leaves out stay DBNull.
        /// </summary>
        public static DataSet Data(Snapshot snapshot)
        {
            // The tr-TR locale governs string comparison and sorting inside the DataSet.
            var data = new DataSet(snapshot.DataSetName) { Locale = CultureInfo.GetCultureInfo("tr-TR") };
            foreach (var table in snapshot.Tables)
            {
                var data_table = new DataTable(table.Name);
                foreach (var column in table.Columns)
                {
                    Type type;
                    switch (column.Type)
                    {
                        case "decimal": type = typeof(decimal); break;
                        case "double": type = typeof(double); break;
                        case "float": type = typeof(float); break;
                        case "int":
                        case "short": type = typeof(int); break;
                        case "long": type = typeof(long); break;
                        case "dateTime":
                        case "date": type = typeof(DateTime); break;
                        case "boolean": type = typeof(bool); break;
                        case "string": type = typeof(string); break;
                        case "base64Binary": type = typeof(byte[]); break;
                        default: throw new ArgumentException("Unsupported ERP column type.");
                    }
                    data_table.Columns.Add(column.Name, type);
                }
                foreach (var values in table.Rows)
                {
                    var row = data_table.NewRow();
                    foreach (var value in values)
                    {
                        // Every key in a row must be a declared column of its table.
                        if (!data_table.Columns.Contains(value.Key))
                            throw new ArgumentException("Unknown ERP report field.");
                        // A missing or JSON null value becomes DBNull. Any other token is
                        // converted to the column's type, so a token 12.5 in a decimal column
                        // becomes 12.5m.
                        row[value.Key] = value.Value is null || value.Value.Type == JTokenType.Null
                            ? DBNull.Value
                            : value.Value.ToObject(data_table.Columns[value.Key].DataType);
                    }
                    data_table.Rows.Add(row);
                }
                data.Tables.Add(data_table);
            }
            // Adding a relation creates constraints by default, so every detail PaketId must exist
            // among the package Ids.
            if (snapshot.DataSetName == "WarehousePackages" && data.Tables.Contains("PaketlemeListesi") && data.Tables.Contains("PaketlemeDetaylari"))
                data.Relations.Add("PaketListesiDetay", data.Tables["PaketlemeListesi"].Columns["Id"], data.Tables["PaketlemeDetaylari"].Columns["PaketId"]);
            // Links reconciliation rows to their currency rows by CariKodu, under the same
            // constraint rule.
            if (snapshot.DataSetName == "OnlineReconciliation" && data.Tables.Contains("CariMutabakat") && data.Tables.Contains("CariMutabakatDoviz"))
                data.Relations.Add("CariMutabakatDoviz", data.Tables["CariMutabakat"].Columns["CariKodu"], data.Tables["CariMutabakatDoviz"].Columns["CariKodu"]);
            return data;
        }

        /// <summary>
        /// Binds one shared DataSet everywhere. Only top-level DetailReportBands are updated, and a
        /// band with no DataMember inherits the snapshot's. Formats runs last, after the risk rule.
        /// </summary>
        public static void Bind(XtraReport report, Snapshot snapshot)
        {
            LotFields(report, snapshot);
            var data = Data(snapshot);
            report.DataSource = data;
            report.DataMember = snapshot.DataMember;
            foreach (var band in report.Bands.OfType<DetailReportBand>())
            {
                band.DataSource = data;
                if (string.IsNullOrEmpty(band.DataMember)) band.DataMember = snapshot.DataMember;
            }
            foreach (var pivot in report.AllControls<DevExpress.XtraReports.UI.XRPivotGrid>()) pivot.DataSource = data;
            foreach (var chart in report.AllControls<DevExpress.XtraReports.UI.XRChart>()) chart.DataSource = data;
            RiskDetail(report, snapshot);
            Formats(report, data);
        }
        /// <summary>
        /// Forces two-decimal N2 formatting on chart labels and on every pivot field and label tied
        /// to a decimal or double column.
        /// </summary>
        private static void Formats(XtraReport report, DataSet data)
        {
            foreach (var chart in report.AllControls<DevExpress.XtraReports.UI.XRChart>())
            {
                chart.SeriesTemplate.Label.TextPattern = "{V:N2}";
                foreach (DevExpress.XtraCharts.Series series in chart.Series)
                    series.Label.TextPattern = "{V:N2}";
                if (chart.Diagram is DevExpress.XtraCharts.XYDiagram diagram)
                    diagram.AxisY.Label.TextPattern = "{V:N2}";
            }
            InvoiceHeaderAliases(report, data);
            // Columns are matched by name only, so a name that is numeric in any table counts as
            // numeric everywhere.
            var numbers = new HashSet<string>(data.Tables.Cast<DataTable>()
                .SelectMany(t => t.Columns.Cast<DataColumn>())
                .Where(c => c.DataType == typeof(decimal) || c.DataType == typeof(double))
                .Select(c => c.ColumnName));
            foreach (var pivot in report.AllControls<DevExpress.XtraReports.UI.XRPivotGrid>())
                foreach (DevExpress.XtraReports.UI.PivotGrid.XRPivotGridField field in pivot.Fields)
                    if (numbers.Contains(field.FieldName))
                        foreach (var format in new[] { field.CellFormat, field.ValueFormat, field.GrandTotalCellFormat })
                        { format.FormatString = "N2"; format.FormatType = DevExpress.Utils.FormatType.Numeric; }
            foreach (var label in report.AllControls<DevExpress.XtraReports.UI.XRControl>().OfType<XRLabel>())
            {
                var bound = label.DataBindings.Cast<XRBinding>().FirstOrDefault(b => b.PropertyName == "Text");
                // The last segment of a binding path is compared, so
                // "DataTableFaturaBaslik.nettoplam" is checked as "nettoplam".
                if (bound == null || !numbers.Contains(bound.DataMember.Split('.').Last()))
                {
                    // Otherwise the label is formatted only if a Text expression contains a
                    // bracketed numeric column name. For example, "[Tutar] * 2" qualifies when
                    // Tutar is decimal.
                    if (!label.ExpressionBindings.Cast<ExpressionBinding>().Any(b => b.PropertyName == "Text" && numbers.Any(n => b.Expression.Contains("[" + n + "]")))) continue;
                }
                if (bound != null) bound.FormatString = "{0:N2}";
                label.TextFormatString = "{0:N2}";
                label.Summary.FormatString = "{0:N2}";
            }
        }

        /// <summary>
        /// Runs only when DataTableFaturaBaslik exists. It rewrites short header field references
        /// in every expression binding to the full column names, so [DataTableFaturaBaslik.net]
        /// becomes [DataTableFaturaBaslik.nettoplam].
        /// </summary>
        private static void InvoiceHeaderAliases(XtraReport report, DataSet data)
        {
            if (!data.Tables.Contains("DataTableFaturaBaslik")) return;
            var aliases = new Dictionary<string, string> { { "brut", "bruttoplam" }, { "isk", "isktoplam" }, { "net", "nettoplam" }, { "kdv", "kdvtoplam" }, { "genel", "geneltoplam" } };
            foreach (XRControl control in report.AllControls<XRControl>())
                foreach (ExpressionBinding binding in control.ExpressionBindings)
                    foreach (var alias in aliases)
                        binding.Expression = binding.Expression.Replace("[DataTableFaturaBaslik." + alias.Key + "]", "[DataTableFaturaBaslik." + alias.Value + "]");
        }

        /// <summary>
        /// On any load or bind failure the report is disposed before the error is rethrown. On
        /// success the caller owns the returned report.
        /// </summary>
        public static XtraReport Create(byte[] layout, Snapshot snapshot)
        {
            var report = new XtraReport();
            try { using (var stream = new MemoryStream(layout)) report.LoadLayoutFromXml(stream, false); Bind(report, snapshot); return report; }
            catch { report.Dispose(); throw; }
        }

        public static byte[] Template(string executable, string className)
        {
            var names = new[]
            {
                "XtraReportAyrintiliTahsiledilecekler", "XtraReportAyrintiliOdeneceklercekler", "XtraReportKasaDurumu", "XtraReportKasaIslemFisi",
                "XtraReportKasaBakiye", "XtraReportCariExtre", "XtraReportCariHesapMutabakat", "XtraReportCariHesapBaBsMutabakat", "XtraReportMalzemeEtiket",
                "XtraReportMalzemeListesi", "XtraReportStokDurumRaporu", "XtraReportStokDurumRaporuKategori", "XtraReportLotYazdir", "XtraReportFatura", "XtraReportSiparis"
            };
            // Only the class names listed above can be instantiated.
            if (!names.Contains(className)) throw new ArgumentException("Unknown ERP template.");
            var directory = Path.GetDirectoryName(executable);
            // Resolves dependencies from the executable's folder and returns null when no matching
            // DLL exists there.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name + ".dll";
                var path = Path.Combine(directory, name);
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            var assembly = Assembly.LoadFrom(executable);
            // Adds a sub-namespace for three classes, so XtraReportLotYazdir is looked up as
            // ObroTia.ModulDepo.XtraReportLotYazdir. Because throwOnError is true, a missing type
            // throws.
            var type = assembly.GetType("ObroTia." +
                (className == "XtraReportLotYazdir" ? "ModulDepo." : className == "XtraReportAyrintiliTahsiledilecekler" || className == "XtraReportAyrintiliOdeneceklercekler" ? "Raporlar." : "") +
                className, true);
            // The instance's DataSource is cleared before its layout is saved as XML bytes, and
            // the instance is disposed afterwards.
            using (var report = (XtraReport)Activator.CreateInstance(type))
            using (var stream = new MemoryStream()) { report.DataSource = null; report.SaveLayoutToXml(stream); return stream.ToArray(); }
        }
    }
}
