/*
 * Talks to the Brasarel SOAP service over HTTP. It builds literal envelopes with LINQ to XML,
 * posts them, reads the reply with DTDs prohibited and pulls out the `{operation}Result` element.
 * `Login`, `Save` and `List` each go through `Call`, add the credential `user` element, and turn
 * the result into a `BrasarelResult` or a list of `BrasarelInvoice` rows. Service faults, a
 * missing result and unreadable values all become `CardRuleException`.
 */
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Overriding `ToString` replaces the record's generated text, which would otherwise print every
/// property, including `Password`.
/// </summary>
internal sealed record BrasarelConnection(string Address, string UserName, string Password, string CustomerNo, string CompanyTitle)
{
    public override string ToString() => "Brasarel bağlantısı";
}
/// <summary>
/// `AssetId` is 0 when the reply has no AssetId element or its text is not an integer.
/// </summary>
internal sealed record BrasarelResult(bool Success, string Message, int AssetId);

internal sealed class BrasarelClient
{
    internal static readonly XNamespace Ns = "http://tempuri.org/";
    internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    internal static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private readonly HttpClient http;
    private readonly BrasarelConnection connection;
    private readonly TimeSpan? requestTimeout;
    internal const string DefaultAddress = "http://203.0.113.10:1313/ws.asmx";
    public BrasarelClient(HttpClient http, BrasarelConnection connection, TimeSpan? requestTimeout = null) { this.http = http; this.connection = connection; this.requestTimeout = requestTimeout; }
    internal static Uri Address(string address)
    {
        // The address is checked on every call, so a bad address fails at request time. Relative
        // URIs, schemes other than http or https, embedded user info and fragments are all
        // rejected.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "" || uri.Fragment != "") throw new ArgumentException("Brasarel servis adresini kontrol edin.");
        return uri;
    }
    // Brasarel operations are plain literal SOAP envelopes with no entity expansion, avoiding XmlDocument's DTD/resolver surface.
    private XElement User() => new(Ns + "user", new XElement(Ns+"CustomerNo", connection.CustomerNo), new XElement(Ns+"Password", connection.Password), new XElement(Ns + "UserName", connection.UserName));
    /// <summary>
    /// A null field is omitted unless it is nullable; nullable nulls go out as xsi:nil. Element
    /// order follows BrasarelInvoice.Fields.
    /// </summary>
    internal static XElement Invoice(BrasarelInvoice row) => new(Ns + "Invoice", BrasarelInvoice.Fields.Where(f => row.GetValueOrDefault(f.Name) != null || f.Nullable).Select(f => { var v = row.GetValueOrDefault(f.Name); return v == null ? new XElement(Ns + f.Name, new XAttribute(Xsi + "nil", true)) : new XElement(Ns + f.Name, v); }));
    /// <summary>
    /// The Body holds one element named after the operation in the tempuri namespace. The `s` and
    /// `xsi` prefixes are declared on the root, so `xsi:nil` attributes on children serialize with
    /// that prefix.
    /// </summary>
    internal static XDocument Envelope(string operation, params XElement[] fields) => new(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XElement(Soap + "Body", new XElement(Ns + operation, fields))));
    internal static XDocument Parse(string xml)
    {
        // Prohibiting DTDs and clearing the resolver means no entity expansion and no external
        // fetches, and input is capped at 32 Mi characters.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 });
        return XDocument.Load(reader);
    }
    /// <summary>
    /// Only the exact texts "true" and "1" count as nil; any other value, or no attribute, means
    /// not nil.
    /// </summary>
    private static bool Nil(XElement node) { var v = node.Attribute(Xsi + "nil")?.Value; return v is "true" or "1"; }
    private async Task<XElement> Call(string operation, CancellationToken ct, params XElement[] fields)
    {
        // The linked source cancels the send, the buffering and the read when either the caller
        // cancels or the timeout passes, with three minutes as the default.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(requestTimeout ?? TimeSpan.FromMinutes(3)); ct = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post, Address(connection.Address));
        request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{operation}\"");
        request.Content = new StringContent(Envelope(operation, fields).ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        // Reading only the headers here lets `LoadIntoBufferAsync` enforce the 32 MiB body limit
        // before the text is read. `WaitAsync` applies the token to that buffering call.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode(); await response.Content.LoadIntoBufferAsync(32L * 1024 * 1024).WaitAsync(ct);
        var document = Parse(await response.Content.ReadAsStringAsync(ct));
        // A Fault anywhere in the reply is treated as failure, even if a result element is also
        // present.
        if (document.Descendants(Soap+"Fault").Any()) throw new CardRuleException("Brasarel servisi işlem hatası döndürdü.", 502);
        // The path is Body/{op}Response/{op}Result; for example, SaveInvoices expects
        // SaveInvoicesResponse/SaveInvoicesResult.
        var result = document.Root?.Element(Soap+"Body")?.Element(Ns+operation+"Response")?.Element(Ns+operation+"Result");
        if (result == null || Nil(result)) throw new CardRuleException("Brasarel servisi geçerli bir işlem sonucu döndürmedi.", 502);
        return result;
    }
    private string Safe(string value)
    {
        // Credentials echoed in a service message are masked by ordinal replacement, and the text
        // is cut to 2000 characters. Empty credentials are skipped because `Replace` throws on an
        // empty search string.
        foreach (var secret in new[] { connection.Password, connection.UserName, connection.CustomerNo }) if (!string.IsNullOrEmpty(secret)) value = value.Replace(secret, "•••", StringComparison.Ordinal);
        return value.Length <= 2000 ? value : value[..2000];
    }
    private BrasarelResult Result(XElement result)
    {
        bool ok;
        // A missing Success element becomes "", which `XmlConvert.ToBoolean` rejects, so absence
        // is reported as a 502 rather than read as false.
        try { ok = XmlConvert.ToBoolean(result.Element(Ns + "Success")?.Value ?? ""); }
        catch (FormatException) { throw new CardRuleException("Brasarel işlem sonucu okunamadı.", 502); }
        return new(ok, Safe(result.Element(Ns + "Message")?.Value ?? ""), int.TryParse(result.Element(Ns + "AssetId")?.Value, out var id) ? id : 0);
    }
    internal async Task Login(CancellationToken ct)
    { var result = await Call("CheckWsUser", ct, User()); if (!Result(result).Success) throw new CardRuleException("Brasarel kullanıcı doğrulaması başarısız. Şirket bağlantı bilgilerini kontrol edin.", 422); }
    internal async Task<BrasarelResult> Save(IEnumerable<BrasarelInvoice> rows, CancellationToken ct)
    { var result = await Call("SaveInvoices", ct, new XElement(Ns + "incList", rows.Select(Invoice)), User()); return Result(result); }
    internal async Task<List<BrasarelInvoice>> List(DateTime date, CancellationToken ct)
    {
        var result = await Call("GetSavedInvoiceAllListWithDate", ct, new XElement(Ns + "customerNo", connection.CustomerNo), new XElement(Ns + "date", date), User());
        try { return result.Elements(Ns + "Invoice").Where(e => !Nil(e)).Select(e => { var dto = new BrasarelInvoice(); foreach (var field in BrasarelInvoice.Fields) { var el=e.Element(Ns+field.Name); dto[field.Name]=el==null||Nil(el)?null:field.Type switch{"double"=>XmlConvert.ToDouble(el.Value),"int"=>XmlConvert.ToInt32(el.Value),"dateTime"=>XmlConvert.ToDateTime(el.Value,XmlDateTimeSerializationMode.RoundtripKind),_=>el.Value}; if(dto[field.Name] is double d && !double.IsFinite(d)) throw new FormatException();} return dto; }).ToList(); }
        catch (Exception ex) when (ex is FormatException or OverflowException) { throw new CardRuleException("Brasarel kayıtlarının sayısal veya tarih alanı okunamadı.", 502); }
    }
}
