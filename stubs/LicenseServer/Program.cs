// Stand-in for the licence centre's SOAP service. Every call is refused: a licence check or an
// activation answers Durum PASIF, the licence information query names no customer, and the other
// methods (centre account, package information, public IP proof) answer with a client SOAP fault.
// Any path answers; the method is read from the body (or SOAPAction).
using System.Xml.Linq;

var app = WebApplication.CreateBuilder(args).Build();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

app.MapPost("/{**path}", async (HttpContext context) =>
{
    XDocument request;
    try { request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted); }
    catch (System.Xml.XmlException) { return Results.BadRequest(); }
    var call = request.Root?.Element(soap + "Body")?.Elements().FirstOrDefault();
    if (call is null) return Results.BadRequest();
    XNamespace ns = call.Name.Namespace;
    var istek = call.Element(ns + "istek");
    string Echo(string name) => (string?)istek?.Element(ns + name) ?? "";
    XElement Refusal() => new XElement(ns + "Durum", "PASIF");
    XElement[] Check() =>
    [
        new(ns + "ProtokolSurumu", 1), new(ns + "IstekNo", Echo("IstekNo")), new(ns + "SunucuKimligi", Echo("SunucuKimligi")),
        Refusal(), new(ns + "Mesaj", "Lisans bulunamadı veya etkin değil."), new(ns + "SunucuZamaniUtc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
        new(ns + "KontrolAraligiDakika", 15), new(ns + "ToleransGun", 7), new(ns + "KullaniciSayisi", 0)
    ];
    object? result = call.Name.LocalName switch
    {
        "WebPlatformLisansKontrol" => Check(),
        "WebPlatformLisansAktiveEt" => new XElement(ns + "Dogrulama", Check()),
        "GuncelLisansBilgiGetirLisansSorgula" => new XElement(ns + "Musteriadi", ""),
        _ => null
    };
    var body = result is null
        ? new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Lisans merkezi isteği reddetti."))
        : new XElement(ns + (call.Name.LocalName + "Response"), new XElement(ns + (call.Name.LocalName + "Result"), result));
    var envelope = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", body)));
    // A fault goes out with 200: the caller reads 5xx as "centre unavailable", a client fault as a refusal.
    return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
});

app.Run();
