/*
 * Builds SOAP envelopes for the license authority, posts them through named HttpClients and turns
 * the replies into contract objects. Request bodies come either from XmlSerializer output wrapped
 * by BuildRequest or from hand-built XElements. Every reply first passes through Send, which sorts
 * HTTP status codes into exception types. It then goes through ResponseBody, which checks the
 * envelope and maps faults, before a per-operation parser checks required fields and deserializes.
 * The service namespace is read from configuration on each call, falling back to DefaultNamespace.
 * Customer information replies are kept in a process-wide memory cache.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class WebLicenseSoapClient(IConfiguration configuration,IHttpClientFactory clients)
{ internal const string Method="WebPlatformLisansKontrol";
  internal const string HttpName="licensing";
  internal const string ActivationMethod="WebPlatformLisansAktiveEt";
  internal const string DefaultNamespace="http://tempuri.org/";
  internal sealed record LicenseInformation(string? CustomerName,string? VersionUpdateEnd);
  /// <summary>
  /// Static, so all instances share it. Each entry has Size 1, so at most 64 entries are held, and
  /// each expires five minutes after Information sets it.
  /// </summary>
  static readonly MemoryCache informationCache=new(new MemoryCacheOptions{SizeLimit=64});
  readonly IConfiguration configuration=configuration;
  readonly IHttpClientFactory clients=clients;
  internal static string Build(WebPlatformLisansKontrolIstegi request,string serviceNamespace)
   =>BuildRequest(request,Method,serviceNamespace);
  internal static string BuildActivation(WebPlatformLisansAktivasyonIstegi request,
      string serviceNamespace)=>BuildRequest(request,ActivationMethod,serviceNamespace);
  /// <summary>
  /// Serializes the request with root element istek in the service namespace, registering that
  /// namespace as the unprefixed default. It then reloads the bytes as an XElement so the whole
  /// message can be nested as Envelope/Body/method/istek in one document without formatting
  /// whitespace.
  /// </summary>
  static string BuildRequest<T>(T request,string method,string serviceNamespace)
  { XNamespace service=serviceNamespace;
    XNamespace soap="http://schemas.xmlsoap.org/soap/envelope/";
    XmlSerializer fields=new(typeof(T),null,Type.EmptyTypes,
        new XmlRootAttribute("istek"){Namespace=serviceNamespace},serviceNamespace);
    XmlSerializerNamespaces namespaces=new();
    namespaces.Add("",serviceNamespace);
    using MemoryStream payload=new();
    fields.Serialize(payload,request,namespaces);
    // Serialize leaves the stream at its end, so without this rewind XElement.Load would find no
    // content.
    payload.Position=0;
    XElement requestFields=XElement.Load(payload);
    return new XDocument(new XElement(soap+"Envelope",
      new XAttribute(XNamespace.Xmlns+"soap",soap),
      new XElement(soap+"Body",
        new XElement(service+method,requestFields)))).ToString(SaveOptions.DisableFormatting);
  }
  /// <summary>
  /// Returns the SOAP Body after rejecting a DTD, external resolution, or more than maximum
  /// characters (32 KiB by default). A Fault is mapped by the local part of its faultcode:
  /// soap:Server becomes Server and raises HttpRequestException, the same type Send uses for
  /// unavailability. Any other code, or a missing one, raises InvalidDataException.
  /// </summary>
  internal static XElement ResponseBody(string xml,int maximum=32*1024)
  { using StringReader reader=new(xml);
    using XmlReader xmlReader=XmlReader.Create(reader,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=maximum});
    XDocument document=XDocument.Load(xmlReader);
    XNamespace soap="http://schemas.xmlsoap.org/soap/envelope/";
    if(document.Root?.Name!=soap+"Envelope")throw new InvalidDataException("SOAP zarfı geçersiz.");
    XElement body=document.Root.Element(soap+"Body")??throw new InvalidDataException("SOAP gövdesi eksik.");
    XElement? fault=body.Element(soap+"Fault");
    if(fault is not null)
    { string? code=fault.Element("faultcode")?.Value.Split(':').Last();
      throw code=="Server"?new HttpRequestException("SOAP service unavailable."):new InvalidDataException("SOAP fault.");
    }
    return body;
  }
  internal static WebPlatformLisansKontrolSonucu Parse(string xml,string serviceNamespace)
  { XNamespace service=serviceNamespace;
    XElement result=ResponseBody(xml).Element(service+"WebPlatformLisansKontrolResponse")
      ?.Element(service+"WebPlatformLisansKontrolResult")??throw new InvalidDataException("SOAP lisans sonucu eksik.");
    // Each of the eight fields must occur exactly once before deserializing, so a missing element
    // is rejected instead of being read as the property's default value.
    foreach(string name in new[]{"ProtokolSurumu","IstekNo","SunucuKimligi","Durum","SunucuZamaniUtc","KullaniciSayisi","KontrolAraligiDakika","ToleransGun"})
      if(result.Elements(service+name).Count()!=1)throw new InvalidDataException("SOAP lisans sonucu alanları eksik veya tekrarlı.");
    using XmlReader reader=result.CreateReader();
    return ((WebPlatformLisansKontrolSonucu?)new XmlSerializer(typeof(WebPlatformLisansKontrolSonucu),null,Type.EmptyTypes,new XmlRootAttribute("WebPlatformLisansKontrolResult"){Namespace=serviceNamespace},serviceNamespace)
        .Deserialize(reader))??throw new InvalidDataException("SOAP lisans sonucu okunamadı.");
  }
  /// <summary>
  /// Builds, sends and parses with one namespace value, so the body, the SOAPAction header and the
  /// expected response element names all agree.
  /// </summary>
  internal async Task<WebPlatformLisansKontrolSonucu> Check(WebPlatformLisansKontrolIstegi request,CancellationToken ct)
  { string ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    string text=await Send(Method,Build(request,ns),"licensing",ct);
    return Parse(text,ns);
  }
  internal async Task<LicenseInformation> Information(string licenseKey,CancellationToken ct,bool forceRefresh=false)
  { string cacheKey=WebSoapLicenseStore.Handle(licenseKey)+"|"+configuration["Licensing:AuthorityUrl"]+"|"+configuration["Licensing:SoapNamespace"];
    // forceRefresh skips only the read; the fresh result still replaces the cached entry below.
    if(!forceRefresh&&informationCache.TryGetValue(cacheKey,out LicenseInformation? cached)&&cached!=null)return cached;
    XNamespace ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    XNamespace soap="http://schemas.xmlsoap.org/soap/envelope/";
    // The operation's fields sit directly under the method element with no istek wrapper, and
    // several are sent as empty strings.
    XElement request=new(ns+"GuncelLisansBilgiGetirLisansSorgula",
      new XElement(ns+"LisansKey",licenseKey),
      new XElement(ns+"Log","Web App · Lisans bilgileri"),new XElement(ns+"IpNo",""),
      new XElement(ns+"HostName","Web App"),
      new XElement(ns+"KullandigiSurum",typeof(WebLicenseSoapClient).Assembly.GetName().Version?.ToString()??""),
      new XElement(ns+"Vergino",""),new XElement(ns+"SirketAdi",""),new XElement(ns+"SurumTipi",""));
    string xml=new XDocument(new XElement(soap+"Envelope",
      new XElement(soap+"Body",request))).ToString(SaveOptions.DisableFormatting);
    string response=await Send("GuncelLisansBilgiGetirLisansSorgula",xml,"licensing",ct);
    // A missing Response or Result element leaves result null, which ParseInformation turns into
    // InvalidDataException, so nothing is cached for such a reply.
    XElement? result=ResponseBody(response).Element(ns+"GuncelLisansBilgiGetirLisansSorgulaResponse")
      ?.Element(ns+"GuncelLisansBilgiGetirLisansSorgulaResult");
    LicenseInformation result0=ParseInformation(result,ns.NamespaceName);
    // A result whose fields are both null, because the customer name was blank, is cached like any
    // other.
    informationCache.Set(cacheKey,result0,new MemoryCacheEntryOptions{
        AbsoluteExpirationRelativeToNow=TimeSpan.FromMinutes(5),Size=1});
    return result0;
  }
  internal static LicenseInformation ParseInformation(XElement? result,string serviceNamespace)
  { if(result==null)throw new InvalidDataException("SOAP lisans bilgi sonucu eksik.");
    XNamespace ns=serviceNamespace;
    string? customer=result.Element(ns+"Musteriadi")?.Value.Trim();
    // A blank or missing customer name yields both fields null, and the date element is then never
    // read.
    if(string.IsNullOrWhiteSpace(customer))return new LicenseInformation(null,null);
    /*  Treat the impossible .NET MinValue sentinel as “no valid expiry” so a
       malformed response cannot leak the framework minimum date as a real
       validity. */
    string? end0=result.Element(ns+"VersiyonGuncellemeSonu")?.Value;
    string? end;
    // RoundtripKind keeps a Z or an offset as sent. A missing or unparsable value yields null, as
    // does a parsed year of 2000 or earlier. Otherwise only the date part is kept, written in
    // yyyy-MM-dd form.
    end=DateTime.TryParse(end0,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out DateTime parsed)&&parsed.Year>2000
      ?parsed.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):null;
    return new LicenseInformation(customer,end);
  }
  internal static WebPlatformLisansAktivasyonSonucu ParseActivation(
      string xml,string serviceNamespace)
  { XNamespace service=serviceNamespace;
    XElement body=ResponseBody(xml);
    XElement result=body.Element(service+"WebPlatformLisansAktiveEtResponse")
      ?.Element(service+"WebPlatformLisansAktiveEtResult")
      ?? throw new InvalidDataException("Aktivasyon yanıtı eksik.");
    XElement started0=result;
    // Dogrulama carries the same eight fields as the check result and must appear exactly once
    // before those fields are counted.
    int dogrulamaCount=started0.Elements(service+"Dogrulama").Count();
    if(dogrulamaCount!=1)throw new InvalidDataException("Aktivasyon doğrulaması eksik veya tekrarlı.");
    XElement validation=started0.Element(service+"Dogrulama")!;
    foreach(string name in new[]{"ProtokolSurumu","IstekNo","SunucuKimligi","Durum","SunucuZamaniUtc","KullaniciSayisi","KontrolAraligiDakika","ToleransGun"})
      if(validation.Elements(service+name).Count()!=1)throw new InvalidDataException("Aktivasyon doğrulama alanı eksik veya tekrarlı.");
    // Binding fields are required only when Durum is AKTIF, and they are counted on the result
    // element itself, not inside Dogrulama. Replies with other statuses may omit them.
    if((string?)validation.Element(service+"Durum")=="AKTIF")
      foreach(string name in new[]{"LisansKayitNo","MusteriId","SqlKimligi","LisansAnahtari"})
        if(started0.Elements(service+name).Count()!=1)
          throw new InvalidDataException("Aktivasyon bağlama alanı eksik veya tekrarlı.");
    using XmlReader reader=result.CreateReader();
    // Deserializes the whole result, Dogrulama included, only after all structural checks have
    // passed.
    return((WebPlatformLisansAktivasyonSonucu?)new XmlSerializer(typeof(WebPlatformLisansAktivasyonSonucu),null,
        Type.EmptyTypes,new XmlRootAttribute("WebPlatformLisansAktiveEtResult"){
          Namespace=serviceNamespace},serviceNamespace).Deserialize(reader))
      ?? throw new InvalidDataException("Aktivasyon yanıtı okunamadı.");
  }
  internal async Task<WebPlatformLisansAktivasyonSonucu> Activate(
      WebPlatformLisansAktivasyonIstegi request,CancellationToken ct)
  { string ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    // Goes through the licensing-activation named client, while Check and Information use
    // licensing.
    string text=await Send(ActivationMethod,BuildActivation(request,ns),"licensing-activation",ct);
    return ParseActivation(text,ns);
  }
  internal async Task<WebPlatformLisansBilgiSonucu> Profile(
      WebPlatformLisansBilgiIstegi request,CancellationToken ct)
  { string ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    // Unlike Parse and ParseActivation, this path checks no field counts before deserializing.
    string text=await Send("WebPlatformLisansBilgiGetir",BuildRequest(request,
      "WebPlatformLisansBilgiGetir",ns),"licensing-account",ct);
    XElement result=ResponseBody(text)
      .Element(XName.Get("WebPlatformLisansBilgiGetirResponse",ns))
      ?.Element(XName.Get("WebPlatformLisansBilgiGetirResult",ns))
      ?? throw new InvalidDataException("Merkez paket bilgisi eksik.");
    using XmlReader reader=result.CreateReader();
    return((WebPlatformLisansBilgiSonucu?)new XmlSerializer(typeof(
        WebPlatformLisansBilgiSonucu),null,Type.EmptyTypes,new XmlRootAttribute(
        "WebPlatformLisansBilgiGetirResult"){Namespace=ns},ns).Deserialize(reader))
      ?? throw new InvalidDataException("Merkez paket bilgisi okunamadı.");
  }
  internal async Task<XElement> AccountCall(string method,string user,string password,CancellationToken ct)
  { if(method is not "OturumAc" and not "MusteriGetir")throw new InvalidOperationException("Desteklenmeyen hesap metodu.");
    XNamespace ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    XNamespace soap="http://schemas.xmlsoap.org/soap/envelope/";
    string xml=new XDocument(new XElement(soap+"Envelope",new XElement(soap+"Body",
      new XElement(ns+method,new XElement(ns+"Kullanici",user),new XElement(ns+"Parola",password))))).ToString(SaveOptions.DisableFormatting);
    var response=await Send(method,xml,"licensing-account",ct);
    // Allows up to 1024*1024 characters, 32 times the default, and returns the raw Result element
    // for the caller to read.
    XElement parsed=ResponseBody(response,1024*1024);
    XElement? result=parsed.Element(ns+(method+"Response"))?.Element(ns+(method+"Result"));
    return result??throw new InvalidDataException("Merkez hesap yanıtı okunamadı.");
  }
  async Task<string> Send(string method,string xml,string clientName,CancellationToken ct)
  { string ns=configuration["Licensing:SoapNamespace"]??DefaultNamespace;
    using HttpRequestMessage message=new(HttpMethod.Post,configuration["Licensing:AuthorityUrl"]);
    message.Headers.Add("SOAPAction","\""+ns.TrimEnd('/')+"/"+method+"\"");
    message.Content=new StringContent(xml,Encoding.UTF8,"text/xml");
    var client=clients.CreateClient(clientName);
    using HttpResponseMessage answer=await client.SendAsync(message,ct);
    // Any 5xx status, 408 or 429 raises HttpRequestException as unavailability. Any other non-2xx
    // status raises InvalidDataException, so callers can tell an outage from a rejected request by
    // the exception type.
    if((int)answer.StatusCode>=500||answer.StatusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests)
      throw new HttpRequestException("License center unavailable.");
    if(!answer.IsSuccessStatusCode)throw new InvalidDataException("Lisans servisi HTTP isteğini reddetti.");
    return await answer.Content.ReadAsStringAsync(ct);
  }
}
