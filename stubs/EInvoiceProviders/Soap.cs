using System.Collections.Concurrent;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace EInvoiceProviders;

/// <summary>A request the service refuses: answered as a SOAP fault (HTTP 500) of the request's SOAP version.</summary>
public sealed class ProviderFault(string message) : Exception(message);

/// <summary>SOAP 1.1 and 1.2 envelopes, and the XmlSerializer reading and writing of the bridge's proxy types.</summary>
public static class Soap
{
    static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/", Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    static readonly ConcurrentDictionary<(Type, string, string), XmlSerializer> Serializers = new();

    public static async Task Handle(HttpContext http, ProviderStore providers)
    {
        string text;
        // The bridge under mono puts a UTF-8 byte-order mark before <?xml on SOAP 1.2; the reader drops it.
        using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8, true)) text = await reader.ReadToEndAsync();
        XDocument request;
        try { request = XDocument.Parse(text.TrimStart('\uFEFF')); }
        catch (XmlException) { http.Response.StatusCode = 400; return; }
        var soap = request.Root!.Name.Namespace;
        if (soap != Soap11 && soap != Soap12) { http.Response.StatusCode = 400; return; }
        var body = request.Root.Element(soap + "Body")?.Elements().FirstOrDefault();
        XElement answer;
        try { answer = body == null ? throw new ProviderFault("SOAP gövdesi boş.") : providers.Answer(body, http.Request); }
        catch (Exception fault)
        {
            http.Response.StatusCode = 500;
            answer = soap == Soap12
                ? new XElement(soap + "Fault", new XElement(soap + "Code", new XElement(soap + "Value", "s:Sender")), new XElement(soap + "Reason", new XElement(soap + "Text", new XAttribute(XNamespace.Xml + "lang", "tr"), fault.Message)))
                : new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", fault.Message));
        }
        http.Response.ContentType = soap == Soap12 ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
        var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body", answer));
        await http.Response.WriteAsync(envelope.ToString(SaveOptions.DisableFormatting));
    }

    static XmlSerializer For(Type type, XName name) =>
        Serializers.GetOrAdd((type, name.LocalName, name.NamespaceName), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2) { Namespace = key.Item3 }));

    /// <summary>Reads an element as the proxy type the bridge wrote it from.</summary>
    public static T Read<T>(XElement element)
    {
        using var reader = element.CreateReader();
        return (T)For(typeof(T), element.Name).Deserialize(reader)!;
    }

    /// <summary>Writes a value as the element the bridge's proxy reads it from.</summary>
    public static XElement Write<T>(T value, XName name)
    {
        var text = new StringWriter();
        For(typeof(T), name).Serialize(text, value);
        return XElement.Parse(text.ToString());
    }
}
