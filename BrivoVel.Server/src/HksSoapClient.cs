using System.Text;
using System.Xml.Linq;

namespace BrivoVel.Server;

/// <summary>
/// Calls an HKS SOAP method and returns each result row as field name to text. The credentials go
/// in the request beside the operation's fields; the instant given is sent as the request time.
/// </summary>
internal sealed class HksSoapClient(HttpMessageHandler? handler) : IHksRemote
{
    internal const string HttpName = "hks";

    public async Task<List<Dictionary<string, string>>> Read(HksConnection connection, HksOperation operation, DateTimeOffset now, CancellationToken ct)
    {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = operation.Namespace;
        var request = new XElement(ns + "Istek",
            new XElement(ns + "KullaniciAdi", connection.UserName), new XElement(ns + "Sifre", connection.Password), new XElement(ns + "ServisSifre", connection.ServicePassword),
            new XElement(ns + "IstekZamani", now.ToString("O")),
            operation.Fields.Select(f => new XElement(ns + f.Key, f.Value)));
        var envelope = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", new XElement(ns + operation.Method, request))));
        // disposeHandler is false, so disposing this client leaves an injected handler usable for
        // later calls.
        using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
        client.Timeout = TimeSpan.FromSeconds(20);
        using var message = new HttpRequestMessage(HttpMethod.Post, connection.Address) { Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml") };
        // The trailing slash is trimmed so exactly one slash joins namespace and method, and the
        // whole value is sent in quotes.
        message.Headers.Add("SOAPAction", "\"" + operation.Namespace.TrimEnd('/') + "/" + operation.Method + "\"");
        using var response = await client.SendAsync(message, ct);
        response.EnsureSuccessStatusCode();
        // A body that is not XML throws from XDocument.Parse. A document without a SOAP Body
        // throws InvalidDataException.
        var body = XDocument.Parse(await response.Content.ReadAsStringAsync(ct)).Root?.Element(soap + "Body") ?? throw new InvalidDataException("HKS yanıtı okunamadı.");
        if (body.Element(soap + "Fault") is { } fault) throw new InvalidDataException("HKS hata döndürdü: " + (string?)fault.Element("faultstring"));
        // Rows are matched at any depth under Body by the operation's namespace and RowElement.
        // Each child's local name becomes a key, so a row with two children of the same name makes
        // ToDictionary throw.
        return body.Descendants(ns + operation.RowElement).Select(row => row.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)).ToList();
    }
}
