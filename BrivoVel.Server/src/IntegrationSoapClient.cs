using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Plain SOAP 1.1 calls of the four-integration services (MELRATOR, VisionPlus): the operation element holds the given fields,
/// and the reply's {operation}Result element is returned.
/// </summary>
internal sealed class IntegrationSoapClient(HttpClient http)
{
    internal static readonly XNamespace Ns = "http://tempuri.org/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    internal Task<XElement> Call(string address, string operation, CancellationToken ct, params XElement[] fields) => CallIn(address, Ns.NamespaceName, operation, ct, fields);

    internal async Task<XElement> CallIn(string address, string ns, string operation, CancellationToken ct, params XElement[] fields)
    {
        XNamespace n = ns;
        var envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", new XElement(n + operation, fields))));
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPAction", "\"" + (ns.EndsWith('/') ? ns : ns + "/") + operation + "\"");
        using var response = await http.SendAsync(request, ct);
        XDocument document;
        // The body is parsed before the status is checked, so an error reply that is not
        // well-formed XML surfaces as the unreadable-reply error. DTDs are refused and nothing
        // external is resolved.
        using (var reader = XmlReader.Create(new StringReader(await response.Content.ReadAsStringAsync(ct)), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
        {
            try { document = XDocument.Load(reader); }
            catch (XmlException) { throw new CardRuleException("Entegrasyon servis yanıtı okunamadı: " + operation, 502); }
        }
        // A non-success status, or a Fault element at any depth, is reported as 502 with the
        // operation name.
        if (!response.IsSuccessStatusCode || document.Descendants(Soap + "Fault").Any()) throw new CardRuleException("Entegrasyon servisi işlem hatası döndürdü: " + operation, 502);
        // The result must sit at Body/{operation}Response/{operation}Result in the given
        // namespace. Any other shape gives 502.
        var result = document.Root?.Element(Soap + "Body")?.Element(n + operation + "Response")?.Element(n + operation + "Result");
        return result ?? throw new CardRuleException("Entegrasyon servisi geçerli bir işlem sonucu döndürmedi: " + operation, 502);
    }
}
