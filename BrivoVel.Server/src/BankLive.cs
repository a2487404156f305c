/*
 * Fetches bank account balances and account movements from one of two providers, chosen by the
 * credentials' Provider value: a JSON REST API that uses a bearer token, or a SOAP service at a
 * caller-supplied HTTPS address. Accounts dispatches on the provider, while Movements supports
 * only the SOAP path. All requests go through Send, which rejects non-success status codes, and
 * SOAP replies go through SoapResult, which checks the envelope and extracts the method's Result
 * element. Timeouts and listed parse or transport failures become CardRuleException with status
 * 503, and validation CardRuleExceptions pass through unchanged.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class BankLiveCredentials
{
/// <summary>
/// Every field defaults to an empty string, so an unset value fails the IsNullOrWhiteSpace checks
/// in VomsisAccounts and SoapCall as missing.
/// </summary>
internal string Provider = "", Key = "", Secret = "", Email = "", Password = "", ApiKey = "", CompanyName = "", TaxNo = "", LicenseKey = "";
/// <summary>
/// Returns fixed text, so formatting or logging the object never shows the field values.
/// </summary>
public override string ToString()=>"Web App bank credentials (hidden)";
}
/// <summary>
/// BankDate is null for the REST provider and comes from GuncellemeTarihi for the SOAP provider.
/// </summary>
internal sealed record BankLiveAccount(string Id,string BankId,string Number,string Currency,decimal Balance,DateTime? BankDate);
internal sealed class BankLiveClient(HttpClient http)
{
internal const string Vomsis="https://developers.vomsis.com/api/v2/";
/// <summary>
/// Redirects are not followed, so a 3xx reply reaches Send as a non-success status and is rejected.
/// A 20-second timeout surfaces as OperationCanceledException while the caller's token is not
/// cancelled, which Accounts and Movements report as a timeout.
/// </summary>
internal static readonly HttpClient Production=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20),MaxResponseContentBufferSize=4_000_000};
/// <summary>
/// ParseMovement copies each of these names into its result as raw text, or null when the element
/// is absent or nil.
/// </summary>
internal static readonly string[] MovementStrings="IslemNo Aciklama AlacakBorc AlacakliVKN AmirVKN IslemAciklama BorcluVKN DekontNo IslemTarihi IslemSaati LehdarTCKN ResponseHesapNo MakbuzNo ParaBirimi VKN Durum AboneNo AliciBankaAdi AliciBankaKodu AliciSubeAdi BankaAdi Bsmv DekontAlacakAciklama EftIadeId EftIlgiliSorguNumarasi EftSorguNumarasi EkDetay1 Faiz FaturaDonem HesapNo IslemiYapanSube MusteriRef Valor YanitDurumu KarsiHesapIBAN".Split(' ');
internal static readonly string[] MovementDecimals="IslemSonrasiBakiye KullanilabilirBakiye Tutar TutarEksiArti Bakiye".Split(' ');
internal static readonly string[] MovementIntegers="FirmaId BankaDriverId HesapId HareketTabloId".Split(' ');
/// <summary>
/// A cancelled OperationCanceledException is only rewrapped when the caller's token is not
/// cancelled, so a caller-requested cancellation still propagates as cancellation. Exception types
/// outside the filter propagate unchanged.
/// </summary>
internal async Task<IReadOnlyList<BankLiveAccount>>Accounts(BankLiveCredentials credentials,string soapUrl,CancellationToken ct)
{
        try{return credentials.Provider switch{"vomsis"=>await VomsisAccounts(credentials,ct),"erp-service"=>await SoapAccounts(credentials,soapUrl,ct),_=>throw new CardRuleException("Banka entegrasyon sağlayıcısı seçilmemiş.")};}
        catch(CardRuleException){throw;}
        catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new CardRuleException("Banka servisi zaman aşımına uğradı. Kayıtlı bakiyeler korundu.",503);}
        catch(Exception exception)when(exception is HttpRequestException or JsonException or InvalidDataException or XmlException or FormatException or OverflowException or InvalidOperationException or KeyNotFoundException){throw new CardRuleException("Banka servisinden geçerli yanıt alınamadı. Kayıtlı bakiyeler korundu.",503);}
}
/// <summary>
/// Disposes both the request and the response. A non-2xx status becomes InvalidDataException, which
/// the public methods map to a 503.
/// </summary>
private async Task<string>Send(HttpRequestMessage message,CancellationToken ct){using(message){using var response=await http.SendAsync(message,ct);if(!response.IsSuccessStatusCode)throw new InvalidDataException("Bank service HTTP error.");return await response.Content.ReadAsStringAsync(ct);}}
/// <summary>
/// Makes two calls in order: a form-encoded authenticate post that returns a token, then a GET of
/// the accounts using that token as a bearer.
/// </summary>
private async Task<IReadOnlyList<BankLiveAccount>>VomsisAccounts(BankLiveCredentials c,CancellationToken ct)
{
if(string.IsNullOrWhiteSpace(c.Key)||string.IsNullOrWhiteSpace(c.Secret))throw new CardRuleException("Şirketin Vomsis bağlantı bilgileri eksik.");
var auth=new HttpRequestMessage(HttpMethod.Post,Vomsis+"authenticate"){Content=new FormUrlEncodedContent(new Dictionary<string,string>{{"app_key",c.Key},{"app_secret",c.Secret}})};
// A token containing CR or LF is rejected because it is placed directly into the Authorization
// header of the next request.
using var token=JsonDocument.Parse(await Send(auth,ct));var jwt=token.RootElement.GetProperty("token").GetString();if(string.IsNullOrWhiteSpace(jwt)||jwt.Contains('\r')||jwt.Contains('\n'))throw new InvalidDataException("Bank token missing.");
var request=new HttpRequestMessage(HttpMethod.Get,Vomsis+"accounts");request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",jwt);request.Headers.Accept.ParseAdd("application/json");
// Numeric ids are turned into invariant-culture strings, and fec_name fills the currency. A
// missing property throws KeyNotFoundException, and a non-integer id throws
// InvalidOperationException or FormatException; all of these are caught by Accounts.
using var doc=JsonDocument.Parse(await Send(request,ct));return doc.RootElement.GetProperty("accounts").EnumerateArray().Select(r=>new BankLiveAccount(r.GetProperty("id").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture),r.GetProperty("bank_id").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture),r.GetProperty("account_number").GetString()??"",r.GetProperty("fec_name").GetString()??"",r.GetProperty("balance").GetDecimal(),null)).ToArray();
}

/// <summary>
/// DTDs and external resolution are disabled, and input is capped at 4,000,000 characters. For
/// method "X", the reply must be Envelope/Body/XResponse/XResult in the service namespace, with no
/// Fault element.
/// </summary>
internal static XElement SoapResult(string xml,string method)
{
using var reader=XmlReader.Create(new StringReader(xml),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4_000_000});
var doc=XDocument.Load(reader);XNamespace s="http://schemas.xmlsoap.org/soap/envelope/",n="http://tempuri.org/";
var body=doc.Root?.Name==s+"Envelope"?doc.Root.Element(s+"Body"):null;
if(body==null||body.Element(s+"Fault")!=null)throw new InvalidDataException("Invalid bank SOAP response.");
var result=body.Element(n+method+"Response")?.Element(n+method+"Result")??throw new InvalidDataException("Missing bank SOAP result.");
// Only a Hata element that has child elements counts as an error, so an empty Hata passes.
if(result.Elements().Any(x=>x.Name.LocalName=="Hata"&&x.Elements().Any()))throw new InvalidDataException("Bank provider error.");
return result;
}
private async Task<IReadOnlyList<BankLiveAccount>>SoapAccounts(BankLiveCredentials c,string url,CancellationToken ct)
{
// SingleOrDefault throws InvalidOperationException if more than one Liste element exists, and
// Accounts reports that as a 503.
var rows=(await SoapCall(c,url,"GuncelBankaHesapListesiGetirV1",new(){["SirketVkno"]=c.TaxNo},ct)).Elements().SingleOrDefault(e=>e.Name.LocalName=="Liste")??throw new InvalidDataException("Missing account list.");
static string text(XElement r,string name)=>r.Elements().SingleOrDefault(x=>x.Name.LocalName==name)?.Value??"";
// A missing or empty Bakiye gives "", which makes decimal.Parse throw FormatException.
static decimal n(XElement r,string name)=>decimal.Parse(text(r,name),System.Globalization.CultureInfo.InvariantCulture);
// RoundtripKind keeps the UTC or offset information written in the value.
static DateTime? date(XElement r)=>text(r,"GuncellemeTarihi")is { Length:>0 }d?XmlConvert.ToDateTime(d,XmlDateTimeSerializationMode.RoundtripKind):null;
// HesapNo fills both Id and Number.
return rows.Elements().Select(r=>new BankLiveAccount(text(r,"HesapNo"),text(r,"BankaId"),text(r,"HesapNo"),text(r,"ParaBirimi"),n(r,"Bakiye"),date(r))).ToArray();
}
private async Task<XElement>SoapCall(BankLiveCredentials c,string url,string method,Dictionary<string,string>extra,CancellationToken ct)
{
// The address must be absolute HTTPS with no user info, query or fragment.
if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment))throw new CardRuleException("Banka entegrasyon SOAP servis adresi HTTPS olarak tanımlanmalıdır.");
// CompanyName and TaxNo are not checked here and may be sent empty.
if(new[]{c.Email,c.Password,c.ApiKey,c.LicenseKey}.Any(string.IsNullOrWhiteSpace))throw new CardRuleException("Şirketin banka servis bağlantısı veya ERP banka lisans anahtarı eksik.");
XNamespace ns="http://tempuri.org/",soap="http://schemas.xmlsoap.org/soap/envelope/";
var values=new Dictionary<string,string>{["LisansKey"]=c.LicenseKey,["SirketAdi"]=c.CompanyName};
// For the account-list method, the extra values are added after the integration credentials; for
// every other method, they are added before them. A key in extra that repeats an existing key
// makes Add throw ArgumentException, which the callers do not convert.
if(method!="GuncelBankaHesapListesiGetirV1")foreach(var p in extra)values.Add(p.Key,p.Value);
values.Add("BankaEntegrasyonEmail",c.Email);values.Add("BankaEntegrasyonSifre",c.Password);values.Add("BankaEntegrasyonApiKey",c.ApiKey);
if(method=="GuncelBankaHesapListesiGetirV1")foreach(var p in extra)values.Add(p.Key,p.Value);
// Each value becomes element text, which LINQ to XML escapes when serializing.
var doc=new XDocument(new XElement(soap+"Envelope",new XElement(soap+"Body",new XElement(ns+method,values.Select(p=>new XElement(ns+p.Key,p.Value))))));
var request=new HttpRequestMessage(HttpMethod.Post,uri){Content=new StringContent(doc.ToString(SaveOptions.DisableFormatting),System.Text.Encoding.UTF8,"text/xml")};
// The SOAPAction header is the quoted namespace followed directly by the method name.
request.Headers.Add("SOAPAction","\""+ns+method+"\"");
return SoapResult(await Send(request,ct),method);
}
internal async Task<IReadOnlyList<Dictionary<string,object?>>>Movements(BankLiveCredentials credentials,string url,string bankId,string number,CancellationToken ct)
{
// Only the SOAP provider is supported, and the input checks run before any request, so these
// errors are not turned into a 503.
if(credentials.Provider!="erp-service")throw new CardRuleException("Canlı hareket aktarımı ERP lisans servisi / Obifin için kullanılabilir.");
if(string.IsNullOrWhiteSpace(bankId)||string.IsNullOrWhiteSpace(number))throw new CardRuleException("Banka ve hesap entegrasyon eşleştirmesi eksik.");
        try{var rows=(await SoapCall(credentials,url,"GuncelBankaHareketleriGetir",new(){["BankaId"]=bankId,["HesapNo"]=number},ct)).Elements().SingleOrDefault(e=>e.Name.LocalName=="Liste")??throw new InvalidDataException("Missing bank movements.");return rows.Elements().Select(ParseMovement).ToArray();}
        catch(CardRuleException){throw;}
        catch(OperationCanceledException)when(!ct.IsCancellationRequested){throw new CardRuleException("Banka hareket servisi zaman aşımına uğradı. Kayıtlı hareketler korundu.",503);}
        catch(Exception exception)when(exception is HttpRequestException or InvalidDataException or XmlException or FormatException or OverflowException or InvalidOperationException or KeyNotFoundException){throw new CardRuleException("Banka hareketleri doğrulanamadı. Kayıtlı hareketler korundu.",503);}
}
internal static Dictionary<string,object?>ParseMovement(XElement row)
{
// Returns null for an absent element or for one carrying a nil attribute equal to "true", whatever
// that attribute's namespace.
string? Value(string name)=>row.Elements().SingleOrDefault(e=>e.Name.LocalName==name)is { } e&&!e.Attributes().Any(b=>b.Name.LocalName=="nil"&&b.Value=="true")?e.Value:null;
var result=new Dictionary<string,object?>{["HareketId"]=int.Parse(Value("Id")??throw new InvalidDataException("Missing movement ID."),System.Globalization.CultureInfo.InvariantCulture)};
foreach(var n in MovementStrings)result[n]=Value(n);
// An empty or nil value becomes null, while non-numeric text throws FormatException, which
// Movements reports as a 503.
foreach(var n in MovementIntegers)result[n]=Value(n)is { Length:>0 }x?int.Parse(x,System.Globalization.CultureInfo.InvariantCulture):null;
foreach(var n in MovementDecimals)result[n]=Value(n)is { Length:>0 }x?decimal.Parse(x,System.Globalization.CultureInfo.InvariantCulture):null;
result["IslemZamaniDT"]=XmlConvert.ToDateTime(Value("IslemZamaniDT")??throw new InvalidDataException("Missing movement date."),XmlDateTimeSerializationMode.RoundtripKind);
// A movement is rejected unless its id is positive, TutarEksiArti parsed as a decimal, and
// ParaBirimi is non-blank.
if(Convert.ToInt32(result["HareketId"])<=0||result["TutarEksiArti"] is not decimal||string.IsNullOrWhiteSpace(Convert.ToString(result["ParaBirimi"])))throw new InvalidDataException("Invalid movement.");
// When KullanilabilirBakiye is negative, the sign of IslemSonrasiBakiye is flipped. For example,
// with KullanilabilirBakiye -50 and IslemSonrasiBakiye 120, the value stored is -120.
if(result["KullanilabilirBakiye"] is decimal available&&available<0&&result["IslemSonrasiBakiye"] is decimal after)result["IslemSonrasiBakiye"]=-after;
return result;
}
}
