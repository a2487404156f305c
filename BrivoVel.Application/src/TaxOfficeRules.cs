/*
 * Turns a kodlar XML export into TaxOfficeChange rows, then maps each row to a column dictionary.
 * ReadXml decodes the stream as iso-8859-9 unless a byte order mark says otherwise, and parses it
 * with DTDs and external resolution turned off.
 */
using System.Data;
using System.Text;
using System.Xml;
namespace BrivoVel.Application;
public sealed record TaxOfficeCommand(string Version, int Id = 0);
public static class TaxOfficeRules
{
    public static TaxOfficeChange[] ReadXml(Stream stream)
    {
        // Code page encodings are not built into .NET Core, so without this registration
        // GetEncoding("iso-8859-9") throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var reader = new StreamReader(stream, Encoding.GetEncoding("iso-8859-9"),
            detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32L * 1024 * 1024
        };
        using var xml = XmlReader.Create(reader, settings);
        var document = System.Xml.Linq.XDocument.Load(xml);
        var root = document.Root?.Name == "kodlar" ? document.Root.Element("vergidaireleri") : null;
        if (root is null) throw new ArgumentException("kodlar.xml içinde vergidaireleri bölümü bulunamadı.");
        // Id is always 0, and a missing child element becomes an empty string rather than null.
        return root.Elements("vergidairesi").Select(x => new TaxOfficeChange(0,
            (string?)x.Element("vdkod") ?? "", (string?)x.Element("vdad") ?? "", (string?)x.Element("vdil") ?? "")).ToArray();
    }
    public static Dictionary<string, object?> Values(TaxOfficeChange row) => new() {
        ["Kod"] = row.Kod ?? "", ["Adi"] = row.Adi ?? "", ["Il"] = row.Il ?? "" };
}
