/*
 * Sends SOAP requests to the Panorama service whose address and credentials come from a parameter
 * row. Callers build a body with Envelope and pass it to Post, which returns the parsed reply or
 * throws CardRuleException with status 502. Each instance owns one HttpClient with cookies
 * enabled, so calls made through the same session share cookies until Dispose.
 */
namespace BrivoVel.Server;

using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

internal sealed class PanoramaSoapSession : IDisposable
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a non-success status and is rejected;
    /// the timeout is 30 minutes 59 seconds.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = true,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    { Timeout = new TimeSpan(0, 30, 59) };

    internal async Task<XDocument> Post(PanoramaRow parameter, string action, XDocument body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, PanoramaWire.Address(parameter.Text("ServisAdresi")))
        {
            Content = new StringContent(body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        request.Headers.Accept.ParseAdd("text/xml");
        request.Headers.ExpectContinue = false;
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + action + "\"");
        // Headers-read completion lets the body stream straight into the XML reader instead of
        // being buffered first.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = int.MaxValue,
            Async = true
        });
        // The body is parsed before the status is checked, so a non-XML error page throws
        // XmlException rather than CardRuleException.
        XDocument document = await XDocument.LoadAsync(reader, LoadOptions.None, ct);
        if (!response.IsSuccessStatusCode || document.Descendants(PanoramaWire.Soap + "Fault").Any())
            throw new CardRuleException("Panorama servis yanıtı doğrulanamadı.", StatusCodes.Status502BadGateway);
        return document;
    }

    /// <summary>
    /// Places the action element, in the service namespace, inside soap:Body with the given
    /// parameters as its children.
    /// </summary>
    internal static XDocument Envelope(string action, IEnumerable<XElement> parameters) => new(
        new XElement(PanoramaWire.Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", PanoramaWire.Soap),
            new XElement(PanoramaWire.Soap + "Body", new XElement(PanoramaWire.Ns + action, parameters))));

    internal static XElement[] Credentials(PanoramaRow p) =>
    [
        new XElement(PanoramaWire.Ns + "strUserName", p.Text("KullaniciAdi")),
        new XElement(PanoramaWire.Ns + "strPassWord", p.Text("Sifre")),
        new XElement(PanoramaWire.Ns + "bytFirmaKod", p.Number("FirmaKodu")),
        new XElement(PanoramaWire.Ns + "lngCalismaYili", p.Number("Yil")),
        new XElement(PanoramaWire.Ns + "lngDistributorKod", p.Text("DistKodu"))
    ];

    public void Dispose() => client.Dispose();
}
