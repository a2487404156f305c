using System.Text;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// SOAP 1.1 calls to an integration partner's web service (.asmx). The body is
/// &lt;{operation} xmlns="{namespace}"&gt; with the given elements, and the answer is the
/// {operation}Result element of the response.
/// </summary>
internal sealed class IntegrationSoapClient(HttpClient http)
{
    internal static readonly XNamespace Ns = "http://tempuri.org/";
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    internal Task<XElement> Call(string address, string operation, CancellationToken ct, params XElement[] body) => CallIn(address, Ns.NamespaceName, operation, ct, body);

    internal async Task<XElement> CallIn(string address, string ns, string operation, CancellationToken ct, params XElement[] body)
    {
        XNamespace n = ns;
        var envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XElement(Soap + "Body", new XElement(n + operation, body))));
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml") };
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + ns.TrimEnd('/') + "/" + operation + "\"");
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        var answer = XDocument.Parse(text);
        var fault = answer.Descendants(Soap + "Fault").FirstOrDefault();
        if (fault is not null) throw new CardRuleException("Entegrasyon servisi hata döndürdü: " + (fault.Element("faultstring")?.Value ?? fault.Value), 502);
        response.EnsureSuccessStatusCode();
        return answer.Descendants().FirstOrDefault(e => e.Name.LocalName == operation + "Result") ?? throw new CardRuleException("Entegrasyon servisi yanıtında " + operation + "Result bulunamadı.", 502);
    }
}
