/*
 * Renders a UBL-TR despatch advice as HTML. The XML must hold exactly one DespatchAdvice whose ID
 * equals the expected number. An embedded display template is preferred; when there is none, or it
 * fails with one of the listed XML, XSLT, format or argument errors, a plain page of parties and
 * lines is built. Text HTML-encodes each inserted value.
 */
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;


/// <summary>UBL-TR e-irsaliye belgesi için hafif, şablon gerektirmeyen UTF-8 HTML önizleme oluşturur.</summary>
internal static class DispatchElectronicViewer
{
    internal static string Render(byte[] xml, string expectedNumber)
    {
        var document = IncomingInvoiceUbl.Load(xml);
        // Taking two elements is enough to tell "exactly one" from "more than one".
        var roots = document.Descendants(XName.Get("DespatchAdvice", "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2")).Take(2).ToArray();
        if (roots.Length != 1) throw new ArgumentException("UBL içinde tek irsaliye belgesi bekleniyor.");
        var root = roots[0];
        var cbc = IncomingInvoiceUbl.Cbc;
        XNamespace cac = IncomingInvoiceUbl.Cac;
        // A missing ID also fails this check, since null never equals the expected number.
        if (root.Element(cbc + "ID")?.Value != expectedNumber) throw new ArgumentException("UBL numarası seçilen irsaliye ile uyuşmuyor.");
        // Rebuilding the document around a copy of the single root means the embedded lookup only
        // sees this advice.
        document = new XDocument(new XElement(root));
        var note = "UBL içinde görüntüleme şablonu bulunmuyor; belge alanları gösteriliyor.";
        // Other exception types propagate; these four only change the note shown above the
        // fallback page.
        try { if (IncomingInvoiceViewer.Embedded(document) is { } embedded) return embedded; } catch (Exception ex) when (ex is System.Xml.XmlException or System.Xml.Xsl.XsltException or FormatException or ArgumentException) { note = "Gömülü şablon görüntülenemedi; belge alanları gösteriliyor."; }
        var b = new System.Text.StringBuilder("<!doctype html><html lang='tr'><meta charset='utf-8'><title>e-İrsaliye</title><style>body{font:14px Arial;padding:24px;color:#223}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccd;padding:8px;text-align:left}</style>");
        b.Append("<h1>e-İrsaliye · ").Append(Text(Value("ID"))).Append("</h1><p>")
         .Append(Text(Value("IssueDate"))).Append(" · ").Append(Text(Value("IssueTime"))).Append("</p><p>")
         .Append(Text(note)).Append("</p>");
        foreach (var (local, label) in new[] { ("DespatchSupplierParty", "Gönderen"), ("DeliveryCustomerParty", "Alıcı") })
        {
            var party = root.Element(cac + local);
            // Takes the first Name found at any depth under the party.
            b.Append("<p>").Append(Text(label)).Append(": ").Append(Text(party?.Descendants(cbc + "Name").FirstOrDefault()?.Value)).Append("</p>");
        }
        b.Append("<table><tr><th>Kod</th><th>Malzeme</th><th>Miktar</th><th>Birim</th><th>Açıklama</th></tr>");
        foreach (var line in root.Elements(cac + "DespatchLine"))
        {
            var quantity = line.Element(cbc + "DeliveredQuantity");
            var raw = quantity?.Value;
            // Quantities are parsed invariantly and shown in Turkish format, e.g. "1234.5" becomes
            // "1.234,50"; unparsable text is shown as it stands.
            var formatted = decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : raw;
            b.Append("<tr><td>").Append(Text(line.Element(cac + "Item")?.Element(cac + "SellersItemIdentification")?.Element(cbc + "ID")?.Value)).Append("</td><td>")
             .Append(Text(line.Element(cac + "Item")?.Element(cbc + "Name")?.Value)).Append("</td><td>")
             .Append(Text(formatted)).Append("</td><td>")
             .Append(Text(quantity?.Attribute("unitCode")?.Value)).Append("</td><td>")
             .Append(Text(line.Element(cbc + "Note")?.Value)).Append("</td></tr>");
        }
        return b.Append("</table><p>ETTN: ").Append(Text(Value("UUID"))).Append("</p></html>").ToString();

        // A missing element renders as an empty string.
        string Value(string name) => root.Element(cbc + name)?.Value ?? "";
    }

    internal static string Text(string? text) => WebUtility.HtmlEncode(text ?? "");
}
