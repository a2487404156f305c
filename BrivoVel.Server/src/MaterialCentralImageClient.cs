/*
 * Fetches material images from a central image service and uploads them to it, reporting each
 * handled failure as a CardRuleException with a user message and an HTTP-style status. Download
 * and Upload both await Prepare first, which loads the connection once and caches it for later
 * calls. Download requests the barcode's .jpg under the download root and keeps the bytes only if
 * they are a recognized image. Upload posts the SOAP envelope made by Build and treats the send as
 * done only when Accepted finds the exact success reply. Both limit the wait to 20 seconds and the
 * response size through Read.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using BrivoVel.Application;
using Applicationrules = BrivoVel.Application.MaterialCentralImageRules;
using FileRules = BrivoVel.Application.MaterialFileRules;
namespace BrivoVel.Server;

internal sealed class MaterialCentralImageClient : IMaterialCentralImageClient
{
    internal const string DownloadDefault = "http://images.example/urunresimleri/";
    /// <summary>
    /// InsecureUpload judges this address only while no connection has been loaded.
    /// </summary>
    internal const string UploadDefault = "http://licensing.example/ImageService.asmx";
    /// <summary>
    /// The namespace and method name appear in the request elements, and the namespace also appears
    /// in the reply elements that Accepted expects.
    /// </summary>
    const string SoapNamespace = "http://tempuri.org/";
    const string Method = "UploadSosResim";
    readonly IHttpClientFactory clients;
    /// <summary>
    /// The public constructor reads company settings here; the internal constructor returns the
    /// connection it was given.
    /// </summary>
    readonly Func<CancellationToken, Task<MaterialImageConnection>> load;
    /// <summary>
    /// Null until Prepare finishes; after that, the cached value is reused.
    /// </summary>
    MaterialImageConnection? connection;

    public MaterialCentralImageClient(FormMenu menu, ErpDatabaseSettings settings, IDataProtectionProvider protection, IHttpClientFactory clients)
    {
        this.clients = clients;
        load = ct => MaterialImageCompany.Read(menu, settings, protection, ct);
    }

    internal MaterialCentralImageClient(MaterialImageConnection connection, IHttpClientFactory clients)
    {
        this.connection = connection;
        this.clients = clients;
        // Because connection is already set, Prepare never runs this loader.
        load = _ => Task.FromResult(connection);
    }

    public async Task Prepare(CancellationToken ct)
    {
        // The loader runs only while connection is null, so later calls return without loading
        // again.
        connection ??= await load(ct);
    }

    /// <summary>
    /// False before Prepare has run, because connection is still null.
    /// </summary>
    public bool UploadAvailable => connection?.HasPassword == true;

    public bool InsecureUpload
    {
        get
        {
            // An address that does not parse as an absolute URI counts as not plain HTTP.
            return Uri.TryCreate(connection?.UploadUrl ?? UploadDefault, UriKind.Absolute, out var url) && url.Scheme == "http";
        }
    }

    public async Task<byte[]> Download(string barcode, CancellationToken ct)
    {
        await Prepare(ct);
        // Build applies the same barcode rule, so the uploaded file name and the downloaded file
        // name match.
        barcode = Applicationrules.Barcode(barcode);
        var serviceRoot = MaterialImageCompany.Address(connection!.DownloadUrl);
        // The trailing slash is trimmed so that exactly one separator is added, and the barcode is
        // escaped; for example "A B" becomes "A%20B.jpg".
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(serviceRoot.AbsoluteUri.TrimEnd('/') + "/" + Uri.EscapeDataString(barcode) + ".jpg"));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires on caller cancellation or after 20 seconds; the filter on the
        // timeout catch tells the two apart.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // Reading only the headers lets the status be checked and Read enforce its size cap
            // before the body is buffered.
            using var response = await clients.CreateClient("material-images").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (response.StatusCode == HttpStatusCode.NotFound) throw new CardRuleException("Bu barkod için merkezde resim bulunamadı.", 404);
            if (!response.IsSuccessStatusCode) throw new CardRuleException("Merkez resmi alınamadı. Daha sonra tekrar deneyin.", 502);
            // The cap is 8 MiB, or 8,388,608 bytes.
            var bytes = await Read(response, 8 * 1024 * 1024, deadline.Token);
            // The image type is sniffed from the bytes, not from the Content-Type header.
            if (FileRules.ImageMime(bytes) is null) throw new CardRuleException("Merkez servis geçerli bir görsel döndürmedi.", 502);
            return bytes;
        }
        catch (HttpRequestException)
        {
            throw new CardRuleException("Merkez resim servisine ulaşılamadı.", 502);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CardRuleException("Merkez resim servisi zaman aşımına uğradı.", 504);
        }
    }

    /// <summary>
    /// The JPEG goes in as Base64 in "f", with the normalized file name and the password as sibling
    /// elements, serialized without whitespace.
    /// </summary>
    internal static string Build(string barcode, byte[] jpeg, string password)
    {
        XNamespace ns = SoapNamespace, soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var envelope = new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", soap),
            new XElement(soap + "Body",
                new XElement(ns + Method,
                    new XElement(ns + "f", Convert.ToBase64String(jpeg)),
                    new XElement(ns + "fileName", Applicationrules.Barcode(barcode) + ".jpg"),
                    new XElement(ns + "Parola", password))));
        return new XDocument(envelope).ToString(SaveOptions.DisableFormatting);
    }

    internal static bool Accepted(string xml)
    {
        // Read locally and find nodes by expanded name, discarding any prefix aliases.
        // Parsing an attacker-controlled response must not fetch external markup.
        using var text = new StringReader(xml);
        using var reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 });
        var document = XDocument.Load(reader);
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", service = SoapNamespace;
        // The root must be a SOAP Envelope with exactly one Body.
        if (document.Root?.Name != soap + "Envelope" || document.Root.Elements(soap + "Body").Count() != 1) return false;
        var body = document.Root.Element(soap + "Body")!;
        var response = body.Element(service + "UploadSosResimResponse");
        var result = response?.Element(service + "UploadSosResimResult");
        // Any extra sibling, any nested markup, or any other result text counts as a rejection.
        return body.Elements().Count() == 1 && response is not null
            && response.Elements().Count() == 1 && result is not null
            && !result.HasElements && result.Value == "Resim Yüklendi.";
    }

    public async Task Upload(string barcode, byte[] jpeg, bool allowLegacyHttp, CancellationToken ct)
    {
        await Prepare(ct);
        var url = MaterialImageCompany.Address(connection!.UploadUrl);
        // The password check comes first, then plain HTTP needs explicit consent through
        // allowLegacyHttp.
        if (!UploadAvailable) throw new CardRuleException("Merkez resim gönderim parolası sunucuda yapılandırılmamış.", 503);
        if (url.Scheme == "http" && !allowLegacyHttp) throw new CardRuleException("Mevcut merkez servisi HTTP kullanıyor. Şifrelenmemiş servis bağlantısını açıkça onaylayın.", 400);
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/UploadSosResim\"");
        request.Content = new StringContent(Build(barcode, jpeg, connection!.Password!), Encoding.UTF8, "text/xml");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var response = await clients.CreateClient("material-images").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // The reply is capped at 32 KiB and decoded as UTF-8, whatever charset it declares.
            if (!response.IsSuccessStatusCode || !Accepted(Encoding.UTF8.GetString(await Read(response, 32 * 1024, deadline.Token))))
                throw new CardRuleException("Merkez servis gönderimi onaylamadı. Tekrar göndermeden önce merkez resmini kontrol edin.", 502);
        }
        catch (HttpRequestException)
        {
            throw new CardRuleException("Merkez gönderiminin sonucu alınamadı. Tekrar göndermeden önce merkez resmini kontrol edin.", 502);
        }
        catch (OperationCanceledException)
        {
            // Unlike Download, any cancellation here, including the caller's, becomes 504, because
            // the outcome of the send is unknown.
            throw new CardRuleException("Merkez gönderiminin sonucu alınamadı. Tekrar göndermeden önce merkez resmini kontrol edin.", 504);
        }
        catch (XmlException)
        {
            throw new CardRuleException("Merkez servisin yanıtı okunamadı. Tekrar göndermeden önce merkez resmini kontrol edin.", 502);
        }
    }

    static async Task<byte[]> Read(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        // A missing Content-Length compares as false, so only the loop's running check applies in
        // that case.
        if (response.Content.Headers.ContentLength > limit)
            throw new CardRuleException("Merkez servis yanıtı boyut sınırını aşıyor.", 502);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Example with a 32768-byte limit: 30000 bytes already buffered plus a read of 8192
            // gives 38192, so it throws before writing; a body of exactly the limit is accepted.
            if (output.Length + read > limit) throw new CardRuleException("Merkez servis yanıtı boyut sınırını aşıyor.", 502);
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
