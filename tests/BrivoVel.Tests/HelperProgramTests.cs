using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>
/// Runs the helper programs 004, 005 and 006 the way the server's callers do (ReportRenderer,
/// OrderImportBridge, MaterialProductAnalysisRenderer): Configuration/ReportRuntime/&lt;name&gt;.exe
/// beside the server's build, one JSON object on stdin, one JSON reply on stdout.
/// </summary>
public class HelperProgramTests
{
    /// <summary>
    /// The build configuration is the name of the test output's parent folder
    /// (bin/&lt;configuration&gt;/&lt;tfm&gt;). The solution root is found by walking up to
    /// BrivoVel.slnx. The server must be built with the same configuration.
    /// </summary>
    static string Runtime(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = dir.Parent!.Name;
        while (!File.Exists(Path.Combine(dir.FullName, "BrivoVel.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "BrivoVel.Server", "bin", configuration, "net10.0", "Configuration", "ReportRuntime", name + ".exe");
    }

    static (int Exit, JsonElement Reply) Run(string name, string json)
    {
        // Stdin is UTF-8 without a byte order mark, so the first byte the helper reads is the
        // JSON's opening brace.
        using var process = new Process { StartInfo = new ProcessStartInfo(Runtime(name)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(Runtime(name))! } };
        process.Start();
        // Both pipes are drained before stdin is written and the exit is awaited, so a helper that
        // fills stdout or stderr cannot stall the test.
        var output = process.StandardOutput.ReadToEndAsync(); var errors = process.StandardError.ReadToEndAsync();
        // Closing stdin marks the end of the one JSON request.
        process.StandardInput.Write(json); process.StandardInput.Close();
        // Waits two minutes at most, so a hung helper fails the assertion instead of blocking the
        // run.
        Assert.True(process.WaitForExit(120_000));
        // Stderr is read only to drain the pipe. Its text is not checked.
        _ = errors.Result;
        // Clone copies the reply out of the parsed document so it stays usable on its own.
        return (process.ExitCode, JsonDocument.Parse(output.Result).RootElement.Clone());
    }

    /// <summary>
    /// Strings are written as inline strings and numbers as plain values. The text is not
    /// XML-escaped, so test strings must not contain &lt; or &amp;.
    /// </summary>
    static string Cell(string reference, object value) => value is string text ? $"<c r=\"{reference}\" t=\"inlineStr\"><is><t>{text}</t></is></c>" : $"<c r=\"{reference}\"><v>{value}</v></c>";

    /// <summary>
    /// Builds a minimal xlsx package: content types, root relationship, workbook, workbook
    /// relationships and one worksheet part per sheet. Sheets are numbered from 1 in the order
    /// given.
    /// </summary>
    static byte[] Xlsx(params (string Name, string Rows)[] sheets)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so the zip's central directory is in the stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            void Add(string path, string text) { using var writer = new StreamWriter(zip.CreateEntry(path).Open()); writer.Write(text); }
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + string.Concat(sheets.Select((s, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
            Add("_rels/.rels", $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Add("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>" + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
            Add("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{pkg}\">" + string.Concat(sheets.Select((s, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
            for (var i = 0; i < sheets.Length; i++) Add($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{sheets[i].Rows}</sheetData></worksheet>");
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The second sheet lets a test tell first-sheet-only reading apart from whole-workbook
    /// handling.
    /// </summary>
    static readonly byte[] TwoSheets = Xlsx(("Siparis", $"<row r=\"1\">{Cell("A1", "Kod")}{Cell("B1", "Miktar")}</row><row r=\"2\">{Cell("A2", "A-1")}{Cell("B2", 1234.5)}</row>"), ("Diger", $"<row r=\"1\">{Cell("A1", "baska")}{Cell("C1", "sayfa")}</row>"));

    static string Entry(byte[] xlsx, string path) { using var zip = new ZipArchive(new MemoryStream(xlsx)); using var reader = new StreamReader(zip.GetEntry(path)!.Open()); return reader.ReadToEnd(); }

    // Every part's text, wherever the cell strings were written (shared or inline).
    static string Parts(byte[] xlsx) { using var zip = new ZipArchive(new MemoryStream(xlsx)); return string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd())); }

    [Fact]
    public void OrderImportBridge_reads_only_the_first_sheet_with_turkish_numbers()
    {
        var (exit, reply) = Run("QuantumOrderImportBridge", JsonSerializer.Serialize(new { mode = "sheet", content = TwoSheets, extension = ".xlsx", maxRows = 20001, maxColumns = 13 }));
        Assert.Equal(0, exit);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // 1234.5 comes back as the text 1234,5, with a decimal comma and no thousands separator.
        // Nothing from the second sheet appears.
        Assert.Equal("[[\"Kod\",\"Miktar\"],[\"A-1\",\"1234,5\"]]", reply.GetProperty("rows").GetRawText());
    }

    // OrderImportService.GalreliaRows as the excel3 preview calls it: each file goes to 005 through OrderImportBridge
    // (Configuration/ReportRuntime beside the running program, here linked to the server's), its rows to OrderImportRules.GalreliaRows.
    [Fact]
    public async Task OrderImport_reads_galrelia_files_through_the_bridge_and_numbers_rows_across_files()
    {
        var runtime = Path.Combine(AppContext.BaseDirectory, "Configuration", "ReportRuntime");
        // GalreliaRows runs in this process and looks for Configuration/ReportRuntime beside the
        // test binary, so that folder is linked once to the server's build output.
        if (!Directory.Exists(runtime)) { Directory.CreateDirectory(Path.GetDirectoryName(runtime)!); Directory.CreateSymbolicLink(runtime, Path.GetDirectoryName(Runtime("QuantumOrderImportBridge"))!); }
        // Each row fills columns A to I: the order in C, the code in D, the quantity in G, the
        // price 2.5 in H and 10 in I. The 10 is read back below as the first discount.
        var row = (int r, string order, string code, object quantity) => $"<row r=\"{r}\">{Cell($"A{r}", "01.02.2026")}{Cell($"B{r}", "Şube 1")}{Cell($"C{r}", order)}{Cell($"D{r}", code)}{Cell($"E{r}", "Vida")}{Cell($"F{r}", "AD")}{Cell($"G{r}", quantity)}{Cell($"H{r}", 2.5)}{Cell($"I{r}", 10)}</row>";
        // Row 3 is missing and row 4 has only C. The S-3 row after it is expected to be dropped.
        var first = Xlsx(("Siparis", row(1, "S-1", "M-1", 1234.5) + row(2, "S-2", "M-2", 3) + $"<row r=\"4\">{Cell("C4", "sonrası okunmaz")}</row>" + row(5, "S-3", "M-3", 1)));
        var files = new[] { new BrivoVel.Server.OrderImportFile("a.xlsx", Convert.ToBase64String(first)), new("b.xlsx", Convert.ToBase64String(Xlsx(("Siparis", row(1, "S-9", "M-9", 7))))) };
        var rows = await BrivoVel.Server.OrderImportService.GalreliaRows(new("", new BrivoVel.Application.OrderImportOptions(), Files: files), CancellationToken.None);
        // Row numbers run on across files, so b.xlsx's only row is 3. Key is the file's index, 0
        // or 1.
        Assert.Equal(new[] { (1, "0", "S-1", "Şube 1", "M-1", 1234.5m, 2.5m, "AD"), (2, "0", "S-2", "Şube 1", "M-2", 3m, 2.5m, "AD"), (3, "1", "S-9", "Şube 1", "M-9", 7m, 2.5m, "AD") }, rows.Select(r => (r.Row, r.Key, r.Order, r.Branch, r.Code, r.Quantity, r.Price, r.Unit)));
        Assert.Equal(new[] { 10m, 0, 0, 0, 0, 0 }, rows[0].Discounts);
    }

    [Fact]
    public void OrderImportBridge_refuses_bad_base64_with_its_message()
    {
        var (exit, reply) = Run("QuantumOrderImportBridge", JsonSerializer.Serialize(new { mode = "sheet", content = "@@ not base64 @@", extension = ".xlsx" }));
        // A refused request exits with 1 and still writes a JSON reply that carries the message.
        Assert.Equal(1, exit);
        Assert.Equal("Excel dosyası okunamadı. Dosya biçimini ve içeriğini kontrol edin.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void MaterialProductAnalysis_makes_one_sheet_per_page_in_xlsx()
    {
        // The first code contains a slash, which a sheet name cannot hold, so its sheet is
        // expected as AB-12.
        var pages = new object[]
        {
            new { MalzemeId = 1, Kodu = "AB/12", Adi = "Fren balatası", IrsaliyeMiktari = 3.5m, ToplamStok = 120m, SatisFaturalari = new[] { new { Tarih = "01.02.2025", No = "F1", CariUnvan = "Örnek AŞ", Miktar = 2m, YpbFiyat = 1234.5m } } },
            new { MalzemeId = 2, Kodu = "CD-7", Adi = "Disk", ToplamStok = 5m },
        };
        // The server writes decimals as strings (ErpDecimalJson.Report).
        var (exit, reply) = Run("QuantumMaterialProductAnalysis", JsonSerializer.Serialize(new { Format = "xlsx", Pages = pages }, new JsonSerializerOptions { NumberHandling = JsonNumberHandling.WriteAsString }));
        Assert.Equal(0, exit);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var xlsx = Convert.FromBase64String(reply.GetProperty("content").GetString()!);
        var workbook = Entry(xlsx, "xl/workbook.xml");
        Assert.Contains("name=\"AB-12\"", workbook);
        Assert.Contains("name=\"CD-7\"", workbook);
        // Decimals are written with Turkish grouping and two places: 1234.5 becomes 1.234,50.
        Assert.Contains("1.234,50", Parts(xlsx));
    }

    static (int Exit, JsonElement Reply) ReportRuntime(object request) => Run("QuantumReportRuntime", JsonSerializer.Serialize(request));

    [Fact]
    public void ReportRuntime_workbook_xlsx_keeps_the_workbook()
    {
        var (exit, reply) = ReportRuntime(new { format = "workbook-xlsx", layout = TwoSheets });
        Assert.Equal(0, exit);
        var xlsx = Convert.FromBase64String(reply.GetProperty("content").GetString()!);
        Assert.Contains("name=\"Diger\"", Entry(xlsx, "xl/workbook.xml"));
        Assert.Contains("A-1", Parts(xlsx));
    }

    [Fact]
    public void ReportRuntime_convert_xls_writes_an_xls_that_reads_back()
    {
        var (exit, reply) = ReportRuntime(new { format = "convert-xls", layout = TwoSheets });
        Assert.Equal(0, exit);
        var xls = Convert.FromBase64String(reply.GetProperty("content").GetString()!);
        // The result must have the older binary .xls header, not a zip. It is then read back
        // through workbook-xlsx.
        Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, xls[..4]);
        var (_, back) = ReportRuntime(new { format = "workbook-xlsx", layout = xls });
        Assert.Contains("A-1", Parts(Convert.FromBase64String(back.GetProperty("content").GetString()!)));
    }

    [Fact]
    public void ReportRuntime_convert_xls_refuses_more_than_256_columns()
    {
        // IW is column 9 × 26 + 23 = 257, one past the 256-column limit.
        var wide = Xlsx(("Genis", $"<row r=\"1\">{Cell("A1", "a")}{Cell("IW1", "b")}</row>"));
        var (exit, reply) = ReportRuntime(new { format = "convert-xls", layout = wide });
        Assert.Equal(1, exit);
        Assert.StartsWith("Excel 2003 sınırı 65.536 satır / 256 sütundur.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void ReportRuntime_workbook_xlsx_refuses_what_is_not_a_workbook()
    {
        var (exit, reply) = ReportRuntime(new { format = "workbook-xlsx", layout = Encoding.UTF8.GetBytes("hello world") });
        Assert.Equal(1, exit);
        Assert.Equal("XLS veya XLSX çalışma tablosu seçin.", reply.GetProperty("error").GetString());
    }

    /// <summary>
    /// A minimal layout: one detail band with two labels bound to the Kod and Tutar columns of the
    /// Kasa table.
    /// </summary>
    const string Layout = "<XtraReportsLayoutSerializer ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" DataMember=\"Kasa\"><Bands>"
        + "<Item1 ControlType=\"DetailBand\" HeightF=\"25\"><Controls><Item1 ControlType=\"XRLabel\" LocationFloat=\"0,0\" SizeF=\"100,20\"><ExpressionBindings><Item1 EventName=\"BeforePrint\" PropertyName=\"Text\" Expression=\"[Kod]\"/></ExpressionBindings></Item1>"
        + "<Item2 ControlType=\"XRLabel\" LocationFloat=\"120,0\" SizeF=\"100,20\"><ExpressionBindings><Item1 EventName=\"BeforePrint\" PropertyName=\"Text\" Expression=\"[Tutar]\"/></ExpressionBindings></Item2></Controls></Item1></Bands></XtraReportsLayoutSerializer>";

    [Fact]
    public void ReportRuntime_renders_xlsx_with_n2_amounts_and_the_branding_rows()
    {
        // Tutar is sent as the string 1234.5, matching the way the server writes decimals.
        var snapshot = new { DataSetName = "KasaDurumu", DataMember = "Kasa", ReportClass = "XtraReportKasaDurumu", Tables = new[] { new { Name = "Kasa", Columns = new[] { new { Name = "Kod", Type = "string" }, new { Name = "Tutar", Type = "decimal" } }, Rows = new[] { new Dictionary<string, object> { ["Kod"] = "K1", ["Tutar"] = "1234.5" } } } }, ExcelInfo = new Dictionary<string, string> { ["Rapor"] = "Kasa Durumu" } };
        var (exit, reply) = ReportRuntime(new { format = "xlsx", layout = Encoding.UTF8.GetBytes(Layout), snapshot, copies = 1 });
        Assert.Equal(0, exit);
        // The rendered workbook is read back through OrderImportBridge so its cells can be
        // compared as text.
        var rows = Run("QuantumOrderImportBridge", JsonSerializer.Serialize(new { mode = "sheet", content = Convert.FromBase64String(reply.GetProperty("content").GetString()!), extension = ".xlsx" })).Reply.GetProperty("rows").GetRawText();
        // The ExcelInfo pair comes first as "key: value". Then come a blank row, the data row with
        // Tutar at two places, another blank row and the branding row.
        Assert.Equal("[[\"Rapor: Kasa Durumu\",\"\"],[\"\",\"\"],[\"K1\",\"1.234,50\"],[\"\",\"\"],[\"Quantum ERP\",\"Örnek Yazılım\"]]", rows);
    }

    [Fact]
    public void ReportRuntime_normalizes_a_legacy_code_layout_to_xml()
    {
        // A layout stored as InitializeComponent code. The escaped quotes in Text must come out as
        // plain quotes in the XML.
        var legacy = "/// <XRTypeInfo>\n/// </XRTypeInfo>\nnamespace XtraReportSerialization { public class R : DevExpress.XtraReports.UI.XtraReport { void InitializeComponent() {\n"
            + "this.Detail = new DevExpress.XtraReports.UI.DetailBand();\nthis.xrLabel1 = new DevExpress.XtraReports.UI.XRLabel();\nthis.xrLabel1.Text = \"Kasa \\\"A\\\"\";\n"
            + "this.xrLabel1.LocationFloat = new DevExpress.Utils.PointFloat(10F, 5F);\nthis.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {\nthis.xrLabel1});\n"
            + "this.Detail.HeightF = 30F;\nthis.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {\nthis.Detail});\n} } }";
        var (exit, reply) = ReportRuntime(new { format = "normalize-legacy", layout = Encoding.UTF8.GetBytes(legacy) });
        Assert.Equal(0, exit);
        // A leading byte order mark is trimmed so the string parses as XML.
        var xml = System.Xml.Linq.XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(reply.GetProperty("content").GetString()!)).TrimStart('\uFEFF'));
        var label = xml.Element("Bands")!.Elements().Single().Element("Controls")!.Elements().Single();
        // PointFloat(10F, 5F) becomes the attribute value 10,5.
        Assert.Equal(("XRLabel", "Kasa \"A\"", "10,5"), ((string)label.Attribute("ControlType")!, (string)label.Attribute("Text")!, (string)label.Attribute("LocationFloat")!));
    }

    [Fact]
    public void ReportRuntime_refuses_a_layout_it_cannot_read()
    {
        var snapshot = new { DataSetName = "KasaDurumu", DataMember = "Kasa", Tables = Array.Empty<object>() };
        // An unreadable layout gives exit 1, ok false and one general message, not the parser's
        // own error.
        var (exit, reply) = ReportRuntime(new { format = "pdf", layout = Encoding.UTF8.GetBytes("<not a layout"), snapshot, copies = 1 });
        Assert.Equal(1, exit);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("ERP rapor çıktısı oluşturulamadı.", reply.GetProperty("error").GetString());
    }
}
