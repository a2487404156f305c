/*
 * Converts free report and query definitions to and from XML byte payloads that other code can
 * import again. Write splits entries by their Query flag into query and report arrays and picks
 * one root for the requested part. Read accepts any of those roots and turns each child back into
 * an entry with a field dictionary, a parameter list and the source Id. Both directions share Node
 * and Field, so the element names they use must stay matched.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Serbest rapor ve sorgu tanimlarinin XML bicimine disa/ice aktarimi; tasarim
// kolonlari base64 ile tasinir. Okuma sinirli ve kapali XmlResolver/DtdProcessing
// ile yapilir.
internal static class FreeReportXml
{
    /// <summary>
    /// Counted in characters, not bytes; it caps both the raw input length and what the reader will
    /// accept.
    /// </summary>
    private const int Limit = 25_000_000;

    /// <summary>
    /// Keys whose text Read decodes from base64 into byte arrays; Node encodes any byte array
    /// value, whatever its key.
    /// </summary>
    internal static readonly string[] Blobs = { "RaporDizayni", "Simge", "RaporExcelDizayni",
        "RaporDashBoardDizayni", "RaporListeDesing", "RaporPivotDesing" };

    internal static byte[] Write(IEnumerable<FreeReportXmlEntry> entries, string? part = null)
    {
        // Materialized once because the entries are filtered several times below.
        var data = entries.ToArray();
        var queries = new XElement("ArrayOfSerbestRaporFonksiyonlarim",
            data.Where(entry => entry.Query).Select(entry => new XElement("SerbestRaporFonksiyonlarim",
                Node(entry), new XElement("Parametreleri", entry.Parameters.Select(p =>
                    new XElement("SerbestRaporSorguParametre",
                        new XElement("Name", p.Name ?? ""), new XElement("Caption", p.Caption ?? ""),
                        new XElement("Type", p.Type ?? ""), new XElement("Deger", p.Deger ?? ""),
                        new XElement("Zorunlu", p.Zorunlu ?? false),
                        new XElement("SqlIcParametre", p.SqlIcParametre ?? false),
                        new XElement("YardimAciklamasi", p.YardimAciklamasi ?? "")))))));
        var reports = new XElement("ArrayOfSerbestRaporlar", data.Where(entry => !entry.Query).Select(Node));
        // With no part given, an all-query set (including an empty one, since All is true on
        // empty) gets the query root alone; a mixed set gets the package root holding both arrays.
        // The "queries" form flattens Node's children and drops parameters.
        var payload = part switch
        {
            "queries" => new XElement("ArrayOfSerbestRaporSorgulari",
                data.Where(entry => entry.Query).Select(entry => new XElement("SerbestRaporSorgulari", Node(entry).Elements()))),
            "reports" => reports,
            _ when data.All(entry => entry.Query) => queries,
            _ => new XElement("QuantumSerbestRaporPaketi", queries, reports)
        };

        using var buffer = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output reaches the stream;
        // entitized newlines keep carriage returns in values from being normalized away on reload.
        using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings
        {
            Indent = true, NewLineHandling = NewLineHandling.Entitize
        }))
        {
            new XDocument(payload).Save(writer);
        }
        return buffer.ToArray();
    }

    internal static FreeReportXmlEntry[] Read(string input)
    {
        if (string.IsNullOrWhiteSpace(input) || input.Length > Limit)
            throw new ArgumentException("XML boş veya 25 MB sınırını aşıyor.");
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = Limit
        };
        // A leading byte order mark is stripped because XML text may not start with one.
        using var reader = XmlReader.Create(new StringReader(input.TrimStart('\uFEFF')), settings);
        XElement root;
        // Parser failures surface as ArgumentException, the only error type callers get from Read.
        try { root = XDocument.Load(reader).Root ?? throw new ArgumentException("XML başlığı eksik."); }
        catch (XmlException) { throw new ArgumentException("XML biçimi geçersiz."); }

        // A package root is unwrapped into its array children; any other root is checked as a
        // single array.
        var nodes = root.Name.LocalName == "QuantumSerbestRaporPaketi"
            ? root.Elements().ToArray()
            : new[] { root };
        var result = new List<FreeReportXmlEntry>();
        foreach (var document in nodes)
        {
            var query = document.Name.LocalName is "ArrayOfSerbestRaporFonksiyonlarim" or "ArrayOfSerbestRaporSorgulari";
            if (!query && document.Name.LocalName != "ArrayOfSerbestRaporlar")
                throw new ArgumentException("Serbest rapor XML biçimi geçersiz.");
            foreach (var element in document.Elements())
            {
                // Query fields sit under Rehber in the full form; the flattened form keeps them
                // directly on the element.
                var node = query ? element.Element("Rehber") ?? element : element;
                var values = new Dictionary<string, object?>();
                foreach (var key in query ? FreeReportStore.QueryFields : FreeReportStore.ReportFields)
                {
                    var text = Field(node, key);
                    // Missing or nil fields are skipped, so the dictionary holds only keys present
                    // in the XML.
                    if (text is null) continue;
                    if (Blobs.Contains(key))
                    {
                        try { values[key] = Convert.FromBase64String(text); }
                        catch (FormatException) { throw new ArgumentException("XML tasarım verisi geçersiz."); }
                    }
                    else if (key is "SorguId" or "RaporTipi")
                    {
                        // This overload parses with the current culture, unlike the Id parse
                        // below.
                        if (!int.TryParse(text, out var number)) throw new ArgumentException("XML sayısal alanı geçersiz.");
                        values[key] = number;
                    }
                    else values[key] = text;
                }
                var parameters = !query ? Array.Empty<ExcelFunctionParameter>()
                    : element.Element("Parametreleri")?.Elements().Select(p => new ExcelFunctionParameter(
                        Field(p, "Name"), Field(p, "Caption"), Field(p, "Type"), Field(p, "Deger"),
                        FieldBool(p, "Zorunlu"), FieldBool(p, "SqlIcParametre"), Field(p, "YardimAciklamasi"))).ToArray()
                        ?? Array.Empty<ExcelFunctionParameter>();
                // Checked after the whole list is built, so 501 parameters are read before the
                // error.
                if (parameters.Length > 500) throw new ArgumentException("XML parametre sınırını aşıyor.");
                result.Add(new FreeReportXmlEntry(query, values, parameters,
                    int.TryParse(Field(node, "Id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0));
                // Checked after adding, so reading stops on the 1001st entry.
                if (result.Count > 1000) throw new ArgumentException("XML kayıt sınırını aşıyor.");
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Id is written first; null values are left out, which Read sees as absent fields.
    /// </summary>
    internal static XElement Node(FreeReportXmlEntry e) => new(e.Query ? "Rehber" : "SerbestRaporlar",
        new XElement("Id", e.SourceId),
        e.Values.Where(p => p.Value is not null)
            .Select(p => new XElement(p.Key, p.Value is byte[] bytes ? Convert.ToBase64String(bytes) : p.Value)));

    internal static string? Field(XElement node, string field)
    {
        var element = node.Element(field);
        // An xsi:nil of "true" or "1" counts the same as a missing element.
        if (element is null || (string?)element.Attribute(System.Xml.Linq.XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance")) is "true" or "1")
            return null;
        return element.Value;
    }

    /// <summary>
    /// Only lowercase "true"/"false" or "1"/"0" are accepted; "True" throws, and an absent field
    /// gives null.
    /// </summary>
    internal static bool? FieldBool(XElement p, string key) => Field(p, key) switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ when Field(p, key) is not null => throw new ArgumentException("XML parametre onayı geçersiz."),
        _ => null
    };
}

/// <summary>
/// Without explicit values, Action is "save" and Dependencies and Avoid are true; Move, Selected
/// and Anchor stay null.
/// </summary>
internal sealed record GanttPlanRequest(string Scope, string Version, GanttChange[] Changes,
    string Action = "save", GanttChange? Move = null, int[]? Selected = null, bool Dependencies = true,
    bool Avoid = true, DateTime? Anchor = null);
