/*
 * Queries a taxpayer record from a SOAP service. LicenseKey reads a key from an INI-style file;
 * Query puts that key, the tax number and the accountant credentials into a SOAP envelope and
 * posts it; Parse turns the reply into a map of names to values. Failures surface as
 * CardRuleException: 409 for a missing license or an unsuccessful result, and 503 for transport
 * errors, timeouts or bad XML.
 */
using System.Text;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ErpTaxpayerClient
{
    internal const string HttpName = "taxpayer-query";
    internal static async Task<string> LicenseKey(IConfiguration config, CancellationToken ct)
    {
        // Without configuration, the library path defaults to a folder under the app base
        // directory, and the license file is looked for next to it.
        var library = config["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
        var path = config["Erp:LicensePath"] ?? Path.Combine(Path.GetDirectoryName(library)!, "SettingsLicanseNew.dll");
        var section = false;
        if (File.Exists(path))
            foreach (var raw in await File.ReadAllLinesAsync(path, ct))
            {
                var line = raw.Trim();
                // A section header sets whether the lines after it belong to [Lisans], compared
                // without regard to case; lines before any header are ignored.
                if (line.StartsWith('['))
                    section = line.Equals("[Lisans]", StringComparison.OrdinalIgnoreCase);
                else
                {
                    var split = line.IndexOf('=');
                    // The first Key entry in that section with a nonempty value is returned; lines
                    // without '=', or starting with it, are skipped.
                    if (section && split > 0 && line[..split].Trim().Equals("Key", StringComparison.OrdinalIgnoreCase) && line[(split + 1)..].Trim() is { Length: > 0 } value)
                        return value;
                }
            }
        // Both a missing file and a file with no usable key end here.
        throw new CardRuleException("ERP lisans aktivasyonu tamamlanmalıdır.", 409);
    }

    internal static async Task<Dictionary<string, string>> Query(Uri uri, string license, string tax, string actor, string company, string user, string secret, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        XNamespace wsdl = "http://tempuri.org/", soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var body = new XElement(wsdl + "TurmobMukellefSorgusu",
            new XElement(wsdl + "LisansKey", license), new XElement(wsdl + "TckVergiNo", tax),
            new XElement(wsdl + "KullaniciAdi", $"{actor} · Web App"), new XElement(wsdl + "SirketAdi", company),
            new XElement(wsdl + "MuhasebeciTckno", user), new XElement(wsdl + "MuhasebeciSecretKey", secret));
        // A handler passed in by the caller is also disposed when this call ends, so it cannot be
        // reused afterwards.
        using var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
        // Redirects are off, the response body is capped at 1 MB, and the whole call has 30
        // seconds.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1024 * 1024 };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        { Content = new StringContent(new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", body))).ToString(), Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/TurmobMukellefSorgusu\"");
        try
        {
            using var response = await client.SendAsync(request, ct);
            // A non-success status throws HttpRequestException with StatusCode set, which the
            // catch turns into the message naming the HTTP code.
            response.EnsureSuccessStatusCode();
            var payload = await response.Content.ReadAsByteArrayAsync(ct);
            using var stream = new MemoryStream(payload);
            using var xml = IncomingInvoiceUbl.Reader(stream);
            return Parse(XDocument.Load(xml));
        }
        catch (HttpRequestException e)
        {
            var message = e.HttpRequestError switch
            { HttpRequestError.NameResolutionError => "Mükellef servisinin adresi çözümlenemedi.", HttpRequestError.SecureConnectionError => "Mükellef servisinin HTTPS sertifikası doğrulanamadı.", _ => e.StatusCode is { } status ? $"Mükellef servisi HTTP {(int)status} yanıtı verdi." : "Mükellef servisine bağlantı kurulamadı." };
            throw new CardRuleException(message, 503);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new CardRuleException("Mükellef sorgusu zaman aşımına uğradı.", 503); }
        catch (System.Xml.XmlException) { throw new CardRuleException("Mükellef servisi geçersiz yanıt döndürdü.", 503); }
    }

    internal static Dictionary<string, string> Parse(XDocument document)
    {
        XNamespace wsdl = "http://tempuri.org/";
        // The result element is searched for by name anywhere in the document, so the SOAP
        // envelope does not need to be walked; only the first match is used.
        var result = document.Descendants(wsdl + "TurmobMukellefSorgu").FirstOrDefault();
        // Basarili must be exactly "true" or "1"; a missing element counts as failure.
        if (result == null || result.Element(wsdl + "Basarili")?.Value is not ("true" or "1"))
            throw new CardRuleException("Mükellef sorgulanamadı veya servis başarılı sonuç döndürmedi.", 409);
        // Keys are the local names of the result's direct children; a repeated name makes
        // ToDictionary throw ArgumentException.
        return result.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
    }
}
