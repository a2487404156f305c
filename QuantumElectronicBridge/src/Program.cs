/*
 * Reads one JSON request from standard input, validates it, sends it to a provider's SOAP service
 * through generated WCF clients, and writes one JSON object, either {ok,data} or {ok,error}, to
 * standard output. Main checks the operation before the provider: sent-archive names go first,
 * then outgoing names, then the inbound branch chosen by Provider. Each branch builds its binding
 * through Binding and supplies credentials in one of three ways: HTTP headers inside an
 * OperationContextScope, a WS-Security username token, or a login session id. Each branch aborts
 * its client in a finally block. Replies are flattened into string dictionaries by reflection
 * through Get, Str and Header. Any exception is turned into a fixed message chosen by its type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Holds no mutable state; the only static data are the two readonly fields below, and each process
/// run handles a single request.
/// </summary>
public static class ElectronicBridge
{
 /// <summary>
 /// MaxJsonLength matches the 60,000,000-character body check in Main. The same instance reads the
 /// request, writes the reply and parses InternetInfo in UyumsoftOutgoing.
 /// </summary>
 private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=60000000,RecursionLimit=100};
 /// <summary>
 /// These names are looked up by reflection in Header, so they must match the generated proxy
 /// member names exactly, spelling included; a name that does not match yields an empty string
 /// rather than an error.
 /// </summary>
 private static readonly string[] SentHeaderFields=new string[]{"document_uuid","document_id","state_code","state_explanation","destination_title","envelope_uuid","taxExlusiveAmount","taxInclusiveAmount","invoice_total","document_profile","response_validation_state","response_code","response_document_uuid","cancelled"};
 /// <summary>
 /// Returns 0 after writing a success object and 1 after writing an error object. Console.Write
 /// adds no trailing newline, so the caller reads exactly one JSON value.
 /// </summary>
 public static int Main(string[] args)
 {
  // Declared outside the try so the catch can build an operation label; it stays null when reading
  // or deserializing fails, and the label is then empty.
  BridgeInput input=null;
  try
  {
   Console.InputEncoding=Encoding.UTF8;
   // UTF8Encoding(false) keeps a byte-order mark from being written ahead of the JSON on standard
   // output.
   Console.OutputEncoding=new UTF8Encoding(false);
   // Self-test mode reads no input. It builds an XmlSerializer for one proxy type to prove that
   // serializer generation works, then reports the full names of three proxy types.
   if(args.Contains("--self-test"))
   {
    var serializerType=typeof(ObroTia.QueryDocumentWS.QueryInboxDocumentRequest);
    new XmlSerializer(serializerType);
    Console.Write(Json.Serialize(new{ok=true,serializers=new[]{serializerType.FullName,typeof(ObroTia.InvoiceWsEdm.LoginRequest).FullName,typeof(ObroTia.Uyumsoft.InboxInvoiceQueryModel).FullName}}));
    return 0;
   }
   var body=Console.In.ReadToEnd();
   // The check counts UTF-16 characters and runs before deserialization. The ArgumentException it
   // throws surfaces as the invalid-parameters message.
   if(body.Length>60000000)throw new ArgumentException();
   input=Json.Deserialize<BridgeInput>(body);
   Validate(input);
   object result;
   // The order of these checks matters. Sent-archive and outgoing names are caught before Provider
   // is looked at, so only list, download, respond, send and status reach the per-provider
   // branches here.
   if(IsSentArchive(input.Operation))result=SentArchive(input);
   else if(IsOutgoing(input.Operation))result=Outgoing(input);
   else if(input.Provider=="smart")result=Smart(input);
   else if(input.Provider=="edm")result=Edm(input);
   else if(input.Provider=="uyumsoft")result=Uyumsoft(input);
   else if(input.Provider=="gib")result=Gib(input);
   else throw new ArgumentException();
   // Results are anonymous objects or string dictionaries; any document bytes are already base64
   // strings produced by Bytes.
   Console.Write(Json.Serialize(new{ok=true,data=result}));
   return 0;
  }
  catch(Exception error)
  {
   // Only the label and the message from TransportError are written, so raw exception text never
   // reaches the output. ElectronicResponseException is the one exception whose message passes
   // through, and that message is built from sanitized detail.
   Console.Write(Json.Serialize(new{ok=false,error=OperationLabel(input)+TransportError(error)}));
   return 1;
  }
 }
 private static string OperationLabel(BridgeInput input)
 {
  if(input==null)return "";
  var operation=input.Operation??"";
  // The Archive flag wins first, then "Dispatch" anywhere in the name (case-insensitive), then a
  // "receipt" prefix. For example, dispatchUsers with Archive false gives "E-İrsaliye · Mükellef /
  // etiket kontrolü: ".
  var document=input.Archive?"E-Arşiv":operation.IndexOf("Dispatch",StringComparison.OrdinalIgnoreCase)>=0?"E-İrsaliye":operation.StartsWith("receipt",StringComparison.Ordinal)?"E-Makbuz":"E-Fatura";
  string action;
  switch(input.Operation)
  {
   case "validateInvoice":action="Belge kontrolü (XML)";break;
   case "sendInvoice":case "send":case "sendDispatch":case "receiptSend":action="Gönderim";break;
   case "updateDispatch":case "receiptUpdate":action="Gönderim güncelleme";break;
   case "outgoingStatus":case "status":case "receiptQuery":action="Durum sorgusu";break;
   case "users":case "dispatchUsers":case "taxpayerLabels":action="Mükellef / etiket kontrolü";break;
   default:return "";
  }
  return document+" · "+action+": ";
 }
 /// <summary>
 /// Makes provider text fit to show. Blank text becomes empty. Text that looks like a document or
 /// markup is replaced as a whole with a fixed notice. Any other text has credentials, addresses,
 /// paths and connection-style settings masked, control characters removed, whitespace collapsed
 /// and the length capped.
 /// </summary>
 private static string SafeProviderDetail(string value,BridgeInput input)
 {
  if(string.IsNullOrWhiteSpace(value))return "";
  // The tag pattern allows an optional namespace prefix and a leading !, ? or /, so
  // "<soap:Envelope" and "</Invoice" both match. The \b keeps "<Headers" from matching "Header".
  if(value.Length>16000||value.TrimStart().StartsWith("{")||value.TrimStart().StartsWith("[")||
     Regex.IsMatch(value,@"<\s*[!?/]?\s*(?:[\w.-]+:)?(?:Invoice|CreditNote|DespatchAdvice|Envelope|Header|Body|html|script)\b",RegexOptions.IgnoreCase))return "Entegratör ayrıntısı belge veya bağlantı içeriği içerdiğinden gösterilmedi.";
  // Secrets are replaced longest first, so a secret that contains a shorter one is masked whole
  // before the shorter replacement can split it. Values longer than 16,000 characters, such as a
  // large Content, are not used as secrets.
  var secrets=new[]{input.Username,input.Password,input.Endpoint,input.InvoiceEndpoint,input.Content}.Where(v=>!string.IsNullOrEmpty(v)&&v.Length<=16000).OrderByDescending(v=>v.Length);
  // Each secret is masked in four forms: raw, URL-escaped, XML-escaped and UTF-8 base64. Distinct
  // drops forms that are identical, as for a purely alphanumeric password. Regex.Escape makes each
  // form match literally, ignoring case.
  foreach(var secret in secrets)foreach(var raw in new[]{secret,Uri.EscapeDataString(secret),SecurityElement.Escape(secret),Convert.ToBase64String(Encoding.UTF8.GetBytes(secret))}.Distinct())value=Regex.Replace(value,Regex.Escape(raw),"[gizlendi]",RegexOptions.IgnoreCase);
  value=Regex.Replace(value,@"(?i)\b(?:https?://|www\.)[^\s<>]+","[adres gizlendi]");
  value=Regex.Replace(value,@"(?i)(?:[a-z]:\\|\\\\)[^\r\n<>]+","[yol gizlendi]");
  // Everything from the keyword to the end of the text is removed by [\s\S]*. For example, "Hata:
  // server=db1; timeout" becomes "Hata: [bağlantı bilgisi gizlendi]".
  value=Regex.Replace(value,@"(?i)\b(?:password|passwd|pwd|parola|şifre|sifre|username|user\s*id|uid|authorization|access[_ -]?token|api[_ -]?key|connection\s*string|data\s*source|initial\s*catalog|server|database|client[_ -]?secret)\s*[:=][\s\S]*","[bağlantı bilgisi gizlendi]");
  // Control characters become spaces first, so the next step can collapse them together with
  // ordinary whitespace.
  value=Regex.Replace(value,"[\\x00-\\x1f\\x7f]+"," ");
  value=Regex.Replace(value,@"\s+"," ").Trim();
  // A 2,000-character result keeps its first 1,500 characters, followed by "…".
  return value.Length<=1500?value:value.Substring(0,1500)+"…";
 }
 /// <summary>
 /// A marker type. TransportError returns its Message unchanged, and only ProviderRejection and
 /// UnconfirmedStatus create it.
 /// </summary>
 private sealed class ElectronicResponseException:Exception{internal ElectronicResponseException(string message):base(message){}}
 /// <summary>
 /// Returns the exception instead of throwing it, so callers write throw ProviderRejection(...).
 /// </summary>
 private static Exception ProviderRejection(string code,string explanation,string cause,BridgeInput input)
 {
  // The code is shown only when it is 1 to 10 ASCII digits. For example, "1105" is shown and
  // "E-12" is dropped.
  var safeCode = !string.IsNullOrEmpty(code)&&code.Length<=10&&code.All(c=>c>='0'&&c<='9');
  var details=new[]{SafeProviderDetail(explanation,input),SafeProviderDetail(cause,input)};
  // Empty details are dropped and duplicates collapsed. If explanation and cause both sanitize to
  // "X", the message ends "Açıklama: X" and not "X · X".
  var visibleDetails=details.Where(v=>v.Length>0).Distinct().ToArray();
  return new ElectronicResponseException("Entegratör işlemi kabul etmedi."+(safeCode?" Yanıt kodu: "+code+".":"")+" "+(visibleDetails.Length==0?"Entegratör açıklama döndürmedi.":"Açıklama: "+string.Join(" · ",visibleDetails)));
 }
 /// <summary>
 /// Maps exception types to fixed messages, and the order of checks matters.
 /// MessageSecurityException, SecurityNegotiationException, FaultException,
 /// EndpointNotFoundException and ProtocolException all derive from CommunicationException, so they
 /// must be tested before it. Any type not listed gets the last, generic message.
 /// </summary>
 private static string TransportError(Exception error)
 {
  if(error is ElectronicResponseException)return error.Message;
  // The timeout and general communication messages warn that a send may already have taken effect,
  // so the caller should check status before resending.
  if(error is TimeoutException)return "Entegratör zaman aşımı. Gönderim sonucu belirsiz olabilir; yeniden göndermeden durumunu kontrol edin.";
  if(error is MessageSecurityException||error is SecurityNegotiationException)return "Entegratör kimlik doğrulama veya güvenli bağlantı işlemi başarısız. Şirket bağlantı tanımlarını ve sertifikayı kontrol edin.";
  if(error is FaultException)return "Entegratör SOAP işlemini reddetti. Servis yetkilerini ve entegratör kayıtlarını kontrol edin.";
  if(error is EndpointNotFoundException)return "Entegratör servis adresine ulaşılamadı. Şirket bağlantı tanımlarını ve ağ erişimini kontrol edin.";
  if(error is ProtocolException)return "Entegratör beklenen SOAP yanıtını döndürmedi. Servis adresini ve servis erişim yetkilerini kontrol edin.";
  if(error is CommunicationException)return "Entegratör bağlantısı tamamlanamadı. Gönderim çağrıldıysa sonuç belirsiz olabilir; yeniden göndermeden durumunu kontrol edin.";
  // FormatException covers failed Convert.FromBase64String and DateTime.Parse calls.
  // ArgumentException also covers its subclasses, including ArgumentNullException.
  if(error is ArgumentException||error is FormatException)return "E-dönüşüm bağlantı/işlem parametreleri geçersiz.";
  // Most "unexpected reply" checks in the provider methods throw InvalidOperationException, so
  // they end up with this message.
  if(error is InvalidOperationException||error is XmlException)return "Entegratör yanıtı doğrulanamadı veya belge içeriği işlenemedi. İşlem sonucu için entegratör kayıtlarını kontrol edin.";
  return "E-dönüşüm bağlantı bileşeni işlemi tamamlayamadı. Servis ve bileşen kurulumunu kontrol edin.";
 }
 /// <summary>
 /// Accepts only the five inbound names or an outgoing or sent-archive name. Provider is not
 /// checked here; Main throws for an unknown provider.
 /// </summary>
 private static void Validate(BridgeInput input)
 {
  if(input==null||(input.Operation!="list"&&input.Operation!="download"&&input.Operation!="respond"&&input.Operation!="send"&&input.Operation!="status"&&!IsOutgoing(input.Operation)&&!IsSentArchive(input.Operation)))throw new ArgumentException();
  Uri u;
  // Endpoints may be absent at this point. If a branch later passes a null or empty endpoint to
  // new Uri, the ArgumentNullException or UriFormatException still maps to the invalid-parameters
  // message.
  foreach(var value in new[]{input.Endpoint,input.InvoiceEndpoint}.Where(x=>!string.IsNullOrEmpty(x)))
   if(!Uri.TryCreate(value,UriKind.Absolute,out u)||(u.Scheme!=Uri.UriSchemeHttps&&u.Scheme!=Uri.UriSchemeHttp)||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new ArgumentException();
  // Every respond needs KABUL or RED, and a RED also needs a non-blank Explanation.
  if(input.Operation=="respond"&&((input.Response!="KABUL"&&input.Response!="RED")||(input.Response=="RED"&&string.IsNullOrWhiteSpace(input.Explanation))))throw new ArgumentException();
 }
 /// <summary>
 /// All bindings share a 60-second open, send and receive timeout and a 30,000,000 limit on message
 /// size and reader quotas. With soap12 the binding is SOAP 1.2 with UTF-8 text over plain HTTP or
 /// HTTPS and no message security. Otherwise it is a BasicHttpBinding, which is SOAP 1.1.
 /// </summary>
 private static Binding Binding(string endpoint,bool messageCredentials=false,bool soap12=false)
 {
  var u=new Uri(endpoint);var t=TimeSpan.FromSeconds(60);
  if(soap12)
  {
   // The transport element is chosen from the URL scheme so that https endpoints get TLS. It is
   // placed last in the CustomBinding because WCF requires the transport element at the bottom of
   // the stack.
   TransportBindingElement t12=u.Scheme==Uri.UriSchemeHttps?(TransportBindingElement)new HttpsTransportBindingElement():new HttpTransportBindingElement();
   t12.MaxReceivedMessageSize=30000000;
   var e12=new TextMessageEncodingBindingElement(MessageVersion.Soap12,Encoding.UTF8);e12.ReaderQuotas.MaxArrayLength=30000000;e12.ReaderQuotas.MaxStringContentLength=30000000;
   var b12=new CustomBinding(new BindingElement[]{e12,t12});
   b12.OpenTimeout=t;b12.SendTimeout=t;b12.ReceiveTimeout=t;return b12;
  }
  // On https the mode is TransportWithMessageCredential when messageCredentials is set and
  // Transport otherwise. On http it is always None.
  var b=new BasicHttpBinding(u.Scheme==Uri.UriSchemeHttps?messageCredentials?BasicHttpSecurityMode.TransportWithMessageCredential:BasicHttpSecurityMode.Transport:BasicHttpSecurityMode.None)
   {MaxReceivedMessageSize=30000000,MaxBufferSize=30000000,OpenTimeout=t,SendTimeout=t,ReceiveTimeout=t};
  b.ReaderQuotas.MaxArrayLength=30000000;b.ReaderQuotas.MaxStringContentLength=30000000;
  // Selects a WS-Security username token. The Uyumsoft paths fill it through
  // ClientCredentials.UserName.
  if(messageCredentials)b.Security.Message.ClientCredentialType=BasicHttpMessageCredentialType.UserName;
  return b;
 }
 /// <summary>
 /// Sends the credentials as plain HTTP request headers. The property only applies to calls made
 /// inside the OperationContextScope where it is assigned.
 /// </summary>
 private static HttpRequestMessageProperty Headers(BridgeInput input)
 {
  var h=new HttpRequestMessageProperty();
  h.Headers["Username"]=input.Username;h.Headers["Password"]=input.Password;return h;
 }
 /// <summary>
 /// Looks up a public property first, then a public field, by exact case-sensitive name. A null
 /// target or a missing member yields null, which Str turns into "".
 /// </summary>
 private static object Get(object target,string name)
 {
  if(target==null)return null;var p=target.GetType().GetProperty(name);
  return p!=null?p.GetValue(target,null):target.GetType().GetField(name)!=null?target.GetType().GetField(name).GetValue(target):null;
 }
 private static string Str(object value)
 {
  // DateTime values use yyyy-MM-ddTHH:mm:ss, which drops fractional seconds and any offset.
  if(value is DateTime)return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);
  // Invariant culture keeps a "." decimal point in numbers, for example "12.5" and not "12,5". A
  // null value gives "".
  return Convert.ToString(value,CultureInfo.InvariantCulture)??"";
 }
 /// <summary>
 /// Each requested name becomes a key holding the string form of that member. A repeated name
 /// simply writes the same key again.
 /// </summary>
 private static Dictionary<string,object> Header(object source,params string[] names)
 {
  var m=new Dictionary<string,object>();
  foreach(var name in names)m[name]=Str(Get(source,name));
  return m;
 }
 /// <summary>
 /// Null or empty content throws, so a download never returns an empty content string.
 /// </summary>
 private static string Bytes(byte[] value)
 {
  if(value==null||value.Length==0)throw new InvalidOperationException();
  return Convert.ToBase64String(value);
 }
 /// <summary>
 /// Only send and status are handled; any other operation throws ArgumentException either at the
 /// first check or at the send check. The binding is SOAP 1.2 and this client carries no
 /// credentials.
 /// </summary>
 private static object Gib(BridgeInput input)
 {
  if(input.Operation!="send"&&input.Operation!="status"&&!IsOutgoing(input.Operation))throw new ArgumentException();
  var b=new ObroTia.GibCanliEfaturaServisi.EFaturaPortTypeClient(Binding(input.Endpoint,false,true),new EndpointAddress(input.Endpoint));
  try
  {
   if(input.Operation=="status")
   {
    var response=b.getApplicationResponse(new ObroTia.GibCanliEfaturaServisi.getAppRespRequestType{instanceIdentifier=input.Uuid});
    // The reply text is parsed with DTDs prohibited, no resolver and a 2,000,000-character cap. A
    // null reply text becomes "", which fails to load with an XmlException.
    var xml=new XmlDocument{XmlResolver=null};using(var reader=XmlReader.Create(new StringReader(response.applicationResponse??""),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=2000000})){xml.Load(reader);}return ResponseStatus(xml);
   }
   if(input.Operation!="send")throw new ArgumentException();
   // Content is decoded from base64 here, so invalid base64 fails before any call is made. Number
   // goes in fileName and Hash goes in hash.
   var result=b.sendDocument(new ObroTia.GibCanliEfaturaServisi.documentType{fileName=input.Number,hash=input.Hash,binaryData=new ObroTia.GibCanliEfaturaServisi.base64Binary{Value=Convert.FromBase64String(input.Content)}});
   // The send counts as accepted only when the returned hash matches the request hash, ignoring
   // case.
   if(result==null||string.IsNullOrWhiteSpace(result.hash)||!string.Equals(result.hash,input.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException();
   return new{accepted=true,hash=result.hash};
  }finally{b.Abort();}
 }
 /// <summary>
 /// respond uses the invoice service on InvoiceEndpoint; status, download and list use the query
 /// service on Endpoint. Both use SOAP 1.2 with header credentials set inside the scope.
 /// </summary>
 private static object Smart(BridgeInput input)
 {
   if(input.Operation=="respond")
   {
    var client=new ObroTia.InvoiceWS.InvoiceWSClient(Binding(input.InvoiceEndpoint,soap12:true),new EndpointAddress(input.InvoiceEndpoint));
    try{using(new OperationContextScope(client.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    var response=client.sendAppResponse(input.Uuid,input.Response,input.Explanation??"");
    // Success is a reply code that contains the substring "000".
    if(response==null||response.code==null||!response.code.Contains("000"))throw new InvalidOperationException();return new{accepted=true};
    }}finally{client.Abort();}
   }
  var query=new ObroTia.QueryDocumentWS.QueryDocumentWSClient(Binding(input.Endpoint,soap12:true),new EndpointAddress(input.Endpoint));
  try
  {
   using(new OperationContextScope(query.InnerChannel))
   {
    OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    if(input.Operation=="status")
    {
     // Exactly one document must come back for the UUID; zero or several throw
     // InvalidOperationException.
     var r=query.QueryInboxDocument("Document_UUID",input.Uuid,"NONE");
     if(r.documents==null||r.documents.Length!=1)throw new InvalidOperationException();
     return Header(r.documents[0],"response_code","response_validation_state","response_status_description","document_uuid");
    }
    if(input.Operation=="download")
    {
     // Format defaults to XML when it is not given.
     var r=query.QueryInboxDocument("Document_UUID",input.Uuid,input.Format??"XML");
     return new{content=Bytes(r.documents[0].document_content)};
    }
    // Date is parsed with invariant culture and reduced to yyyy-MM-dd, and the same day is passed
    // as both start and end of the range.
    var day=DateTime.Parse(input.Date,CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
    var list=query.QueryInboxDocumentsWithDocumentDate(day,day,"1","ALL","NONE","ALL","0");
    // A positive count with a null array is treated as an invalid reply. A null array with a zero
    // count yields an empty items list.
    if(list.documentsCount>0&&list.documents==null)throw new InvalidOperationException();
    return new{items=(list.documents??new ObroTia.QueryDocumentWS.ResponseDocument[0]).Select(item=>Header(item,"document_uuid","document_id","document_issue_date","document_type_code","document_profile","currency_code","invoice_total","taxExlusiveAmount","taxInclusiveAmount","source_id","source_title","source_urn","destination_title","envelope_uuid","system_creation_time")).ToArray()};
   }
  }finally{query.Abort();}
 }
 /// <summary>
 /// Uses a SOAP 1.1 BasicHttpBinding with no message credentials. Login runs first, and its session
 /// id is written into the one header object that every later request reuses. Each run gets a new
 /// CLIENT_TXN_ID.
 /// </summary>
 private static object Edm(BridgeInput input)
 {
  var client=new ObroTia.InvoiceWsEdm.EFaturaEDMPortClient(Binding(input.Endpoint),new EndpointAddress(input.Endpoint));
  try
  {
   var header=new ObroTia.InvoiceWsEdm.REQUEST_HEADERType{SESSION_ID="0",CLIENT_TXN_ID=Guid.NewGuid().ToString(),APPLICATION_NAME="Quantum ERP · Web App",CHANNEL_NAME="CANLI",COMPRESSED="N",HOSTNAME="Web App",REASON="Gelen e-fatura",ACTION_DATE=DateTime.Now,ACTION_DATESpecified=true};
   var login=client.Login(new ObroTia.InvoiceWsEdm.LoginRequest{REQUEST_HEADER=header,USER_NAME=input.Username,PASSWORD=input.Password});
   if(login==null||string.IsNullOrEmpty(login.SESSION_ID))throw new InvalidOperationException();
   // This must happen before any other call, because every later request carries this same header
   // instance.
   header.SESSION_ID=login.SESSION_ID;
   // Outgoing operations reach this method from Outgoing and continue in EdmOutgoing with the
   // logged-in client and header.
   if(IsOutgoing(input.Operation))return EdmOutgoing(input,client,header);
   if(input.Operation=="status")
   {
    var response=client.GetInvoiceStatus(new ObroTia.InvoiceWsEdm.GetInvoiceStatusRequest{REQUEST_HEADER=header,INVOICE=new ObroTia.InvoiceWsEdm.INVOICE{UUID=input.Uuid,ID=input.Number}});
    return Header(response.INVOICE_STATUS,"STATUS","STATUS_DESCRIPTION","GIB_STATUS_CODE","GIB_STATUS_DESCRIPTION","RESPONSE_CODE","RESPONSE_DESCRIPTION");
   }
   if(input.Operation=="respond")
   {
    // Validate already limits Response to KABUL or RED. INVOICE, DESCRIPTION and
    // CREATERETURNINVOICE are parallel one-element arrays.
    var response=client.SendInvoiceResponseWithServerSign(new ObroTia.InvoiceWsEdm.SendInvoiceResponseWithServerSignRequest{REQUEST_HEADER=header,STATUS=input.Response=="KABUL"?"KABUL":"RED",INVOICE=new[]{new ObroTia.InvoiceWsEdm.INVOICE{UUID=input.Uuid,ID=input.Number}},DESCRIPTION=new[]{input.Explanation??""},CREATERETURNINVOICE=new[]{false}});
    if(response==null||response.REQUEST_RETURN==null||response.REQUEST_RETURN.RETURN_CODE!=0)throw new InvalidOperationException();return new{accepted=true};
   }
   var date=DateTime.Parse(input.Date,CultureInfo.InvariantCulture);
   // The window runs from the start of the parsed day to one tick before the next midnight, so the
   // end is 23:59:59.9999999. download looks up one invoice by UUID and ID with full content; list
   // asks for headers only, up to 1,000.
   var key=new ObroTia.InvoiceWsEdm.GetInvoiceRequestINVOICE_SEARCH_KEY{DIRECTION="IN",CR_START_DATE=date.Date,CR_START_DATESpecified=true,CR_END_DATE=date.Date.AddDays(1).AddTicks(-1),CR_END_DATESpecified=true,LIMIT=input.Operation=="download"?1:1000,LIMITSpecified=true,UUID=input.Operation=="download"?input.Uuid:null,ID=input.Operation=="download"?input.Number:null};
   var invoices=client.GetInvoice(new ObroTia.InvoiceWsEdm.GetInvoiceRequest{REQUEST_HEADER=header,INVOICE_SEARCH_KEY=key,HEADER_ONLY=input.Operation=="download"?"N":"Y",INVOICE_CONTENT_TYPE=input.Format=="PDF"?ObroTia.InvoiceWsEdm.INVOICE_CONTENT_TYPE.PDF:ObroTia.InvoiceWsEdm.INVOICE_CONTENT_TYPE.XML})??new ObroTia.InvoiceWsEdm.INVOICE[0];
   if(input.Operation=="download")return new{content=Bytes(invoices[0].CONTENT.Value)};
   // A list of 1,000 or more may have been cut off at the limit, so it is rejected instead of
   // being returned partially.
   if(invoices.Length>=1000)throw new InvalidOperationException();
   return new{items=invoices.Select(item=>new{uuid=item.UUID,id=item.ID,header=Header(item.HEADER,"FROM","SENDER","SUPPLIER","PROFILEID","ISSUE_DATE","INVOICE_TYPE","CURRENCY","PAYABLE_AMOUNT","CUSTOMER","EARCHIVE","CDATE","ENVELOPE_IDENTIFIER")}).ToArray()};
  }finally{client.Abort();}
 }
 /// <summary>
 /// Passes messageCredentials true, so on https the username and password travel as a WS-Security
 /// token. They are set on ClientCredentials before the first call, and outgoing operations are
 /// handed to UyumsoftOutgoing.
 /// </summary>
 private static object Uyumsoft(BridgeInput input)
 {
  var client=new ObroTia.Uyumsoft.IntegrationClient(Binding(input.Endpoint,true),new EndpointAddress(input.Endpoint));
  client.ClientCredentials.UserName.UserName=input.Username;client.ClientCredentials.UserName.Password=input.Password;
  try
  {
   if(IsOutgoing(input.Operation))return UyumsoftOutgoing(input,client);
   if(input.Operation=="status")
   {
    // The invoice log query must succeed. The response-status query is optional: if it fails,
    // responseLogs is an empty array.
    var status=client.GetInboxInvoiceStatusWithLogs(new[]{input.Uuid});if(!status.IsSucceded)throw new InvalidOperationException();
    var response=client.QueryDocumentResponseStatus(new[]{input.Uuid});
    return new{invoiceLogs=status.Value.Select(item=>Header(item,"Status","StatusCode","Message","InvoiceId")).ToArray(),responseLogs=response.IsSucceded?response.Value.Select(item=>Header(item,"Status","StatusCode","Message","InvoiceId")).ToArray():new Dictionary<string,object>[0]};
   }
   if(input.Operation=="respond")
   {
    var response=client.SendDocumentResponse(new[]{new ObroTia.Uyumsoft.DocumentResponseInfo{InvoiceId=input.Uuid,ResponseStatus=input.Response=="KABUL"?ObroTia.Uyumsoft.DocumentResponseStatus.Approved:ObroTia.Uyumsoft.DocumentResponseStatus.Rejected,Reason=input.Explanation??""}});
    if(!response.IsSucceded||!response.Value)throw new InvalidOperationException();return new{accepted=true};
   }
   if(input.Operation=="download")
   {
    // A PDF is requested only when Format is exactly "PDF"; any other value downloads the invoice
    // data.
    if(input.Format=="PDF"){var response=client.GetInboxInvoicePdf(input.Uuid);if(!response.IsSucceded)throw new InvalidOperationException();return new{content=Bytes(response.Value.Data)};}
    var xml=client.GetInboxInvoiceData(input.Uuid);if(!xml.IsSucceded||xml.Value==null)throw new InvalidOperationException();return new{content=Bytes(xml.Value.Data)};
   }
   var day=DateTime.Parse(input.Date,CultureInfo.InvariantCulture);
   // Pages hold 100 items, and the day window is built as in the EDM list.
   var query=new ObroTia.Uyumsoft.InboxInvoiceListQueryModel{PageSize=100,PageIndex=0,CreateStartDate=day.Date,CreateEndDate=day.Date.AddDays(1).AddTicks(-1)};
   var items=new List<Dictionary<string,object>>();
   for(int page=0;page<10000;page++)
   {
    query.PageIndex=page;var response=client.GetInboxInvoiceList(query);if(!response.IsSucceded)throw new InvalidOperationException();
    foreach(var item in response.Value.Items??new ObroTia.Uyumsoft.InboxInvoiceListItem[0])items.Add(Header(item,"DocumentId","InvoiceId","ExecutionDate","TargetTcknVkn","TargetTitle","TypeCode","DocumentCurrencyCode","PayableAmount","TaxExclusiveAmount","TaxTotal","ExchangeRate","Message","CreateDateUtc"));
    // Stops once page+1 reaches TotalPages. With TotalPages 3, pages 0, 1 and 2 are fetched and
    // the method returns after page 2. With TotalPages 0, it returns after page 0. If no return
    // happens within 10,000 pages, it throws.
    if(page+1>=response.Value.TotalPages)return new{items=items};
   }throw new InvalidOperationException();
  }finally{client.Abort();}
 }
 /// <summary>
 /// The XPath uses local-name() to ignore namespaces. It prefers a Response under LineResponse,
 /// then one under DocumentResponse, then any Response. A missing code or description becomes "".
 /// </summary>
 private static object ResponseStatus(XmlDocument xml)
 {
  var response=xml.SelectSingleNode("//*[local-name()='LineResponse']/*[local-name()='Response']")??xml.SelectSingleNode("//*[local-name()='DocumentResponse']/*[local-name()='Response']")??xml.SelectSingleNode("//*[local-name()='Response']");
  var code=response==null?null:response.SelectSingleNode("*[local-name()='ResponseCode']");
  var description=response==null?null:response.SelectSingleNode("*[local-name()='Description']");
  return new{code=code==null?"":code.InnerText,description=description==null?"":description.InnerText};
 }
 /// <summary>
 /// Used when an outgoing status query does not return exactly one document. The message states
 /// that this does not prove the document was never sent, and the caller throws it.
 /// </summary>
 private static Exception UnconfirmedStatus()
 {
  return new ElectronicResponseException("Entegratör durum sorgusu belge için tek bir sonuç döndürmedi. Bu yanıt belgenin gönderilmediğini kanıtlamaz; entegratör portalında ETTN ile kontrol edin. Yerel gönderim durumu değiştirilmedi.");
 }
 private static bool IsOutgoing(string operation)
 {
  // send is not in this set, so it goes to the per-provider branches in Main.
  return operation=="dispatchUsers"||operation=="taxpayerLabels"||operation=="sendInvoice"||operation=="validateInvoice"||operation=="users"||operation=="outgoingStatus";
 }
 /// <summary>
 /// dispatchUsers is allowed only for smart, and taxpayerLabels only for edm or uyumsoft. Edm and
 /// Uyumsoft are re-entered and detect outgoing operations themselves after setting up credentials.
 /// gib and unknown providers throw.
 /// </summary>
 private static object Outgoing(BridgeInput input)
 {
  if(input.Operation=="dispatchUsers"&&input.Provider!="smart")throw new ArgumentException();
  if(input.Operation=="taxpayerLabels"&&input.Provider!="edm"&&input.Provider!="uyumsoft")throw new ArgumentException();
  if(input.Provider=="edm")return Edm(input);
  if(input.Provider=="uyumsoft")return Uyumsoft(input);
  if(input.Provider!="smart")throw new ArgumentException();
  return SmartOutgoing(input);
 }
 /// <summary>
 /// Picks a service from the operation and the Archive flag. dispatchUsers uses the dispatch query
 /// service. Non-archive users and outgoingStatus use the document query service. Any archive
 /// operation uses the e-archive service. Non-archive validateInvoice and sendInvoice use the
 /// invoice service.
 /// </summary>
 private static object SmartOutgoing(BridgeInput input)
 {
  if(input.Operation=="dispatchUsers")
  {
   var client=new ObroTia.DespatchQueryWS.QueryDespatchWSClient(Binding(input.Endpoint,soap12:true),new EndpointAddress(input.Endpoint));
   try{using(new OperationContextScope(client.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    // Queries a window from ten years before today's local date to today, both formatted as
    // yyyy-MM-dd.
    var now=DateTime.Now;var result=client.QueryUsers(now.AddYears(-10).ToString("yyyy-MM-dd"),now.ToString("yyyy-MM-dd"),input.ReceiverTaxId);
    if(result==null)throw new InvalidOperationException();return new{partLimitReached=result.users!=null&&result.users.Length>0,hasMore=result.users!=null,users=(result.users??new ObroTia.DespatchQueryWS.ResponseUser[0]).Select(u=>Header(u,"etiket","vkn_tckn","tip")).ToArray()};
   }}finally{client.Abort();}
  }
  if((input.Operation=="users"&&!input.Archive)||(input.Operation=="outgoingStatus"&&!input.Archive))
  {
   var client=new ObroTia.QueryDocumentWS.QueryDocumentWSClient(Binding(input.Endpoint,soap12:true),new EndpointAddress(input.Endpoint));
   try{using(new OperationContextScope(client.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    if(input.Operation=="users"){var result=client.QueryUsers("2000-01-01",DateTime.Now.ToString("yyyy-MM-dd"),input.ReceiverTaxId);
     // A non-zero queryState counts as failure only when no users array came back.
     if(result==null||(result.queryState!=0&&result.users==null))throw new InvalidOperationException();
     return new{eInvoiceRegistered=result.users!=null&&result.users.Length>0,partLimitReached=result.users!=null&&result.users.Length>0,hasMore=result.users!=null,users=(result.users??new ObroTia.QueryDocumentWS.ResponseUser[0]).Select(u=>Header(u,"etiket","vkn_tckn","tip")).ToArray()};}
    var response=client.QueryOutboxDocument("Document_UUID",input.Uuid,"NONE");if(response==null)throw new InvalidOperationException();
    if(response.documents==null||response.documents.Length!=1)throw UnconfirmedStatus();
     return Header(response.documents[0],"document_uuid","document_id","response_code","response_status_description","envelope_uuid","document_profile");
   }}finally{client.Abort();}
  }
  // Every Archive operation that reaches this point, whether users, outgoingStatus,
  // validateInvoice or sendInvoice, goes to the e-archive service on InvoiceEndpoint.
  if(input.Archive)
  {
    var client=new ObroTia.EArchiveInvoiceWS.EArchiveInvoiceWSClient(Binding(input.InvoiceEndpoint,soap12:true),new EndpointAddress(input.InvoiceEndpoint));
    try{using(new OperationContextScope(client.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    if(input.Operation=="users")
    {
      var response=client.isEFaturaUser(input.ReceiverTaxId);
      // A negative userCount, or a positive count with no users array, is treated as an invalid
      // reply.
      if(response==null||response.userCount<0||(response.userCount>0&&response.users==null))throw new InvalidOperationException();
      return new{eInvoiceRegistered=response.userCount>0};
    }
    if(input.Operation=="outgoingStatus")
    {
     var response=client.QueryInvoice("Document_UUID",input.Uuid,"NONE");
     if(response==null)throw new InvalidOperationException();
     if(response.documents==null||response.documents.Length!=1)throw UnconfirmedStatus();
     return Header(response.documents[0],"document_uuid","document_id","response_code","response_status_description");
    }
    // Content is decoded from base64 and read as UTF-8 text for both validate and send. Invalid
    // base64 ends as the invalid-parameters message.
    var xml=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
    if(input.Operation=="validateInvoice")
    {
     var result=client.controlInvoiceXML(xml);
     // Only an exact "000" code counts as success. Any other code becomes a ProviderRejection
     // carrying the sanitized explanation and cause.
     if(result==null)throw new InvalidOperationException();if(result.code!="000")throw ProviderRejection(result.code,result.explanation,result.cause,input);return new{ok=true};
    }
    // Sends a single document with an empty localId. Date is passed through as the caller's
    // string, without parsing.
    var response2=client.sendInvoice(new[]{new ObroTia.EArchiveInvoiceWS.InputDocument{xmlContent=xml,documentUUID=input.Uuid,documentId=input.Number,documentDate=input.Date,localId="",destinationUrn=input.Receiver,sourceUrn=input.Sender}});
    if(response2==null||response2.Length!=1||response2[0]==null)throw new InvalidOperationException();
    if(response2[0].code!="000")throw ProviderRejection(response2[0].code,response2[0].explanation,response2[0].cause,input);
    // Echoes the request's Uuid and Number, not values read from the reply.
    return new{accepted=true,invoiceId=input.Uuid,number=input.Number};
  }}finally{client.Abort();}
  }
  // Reached only by non-archive validateInvoice and sendInvoice.
  var invoice=new ObroTia.InvoiceWS.InvoiceWSClient(Binding(input.InvoiceEndpoint,soap12:true),new EndpointAddress(input.InvoiceEndpoint));
  try
  {
   using(new OperationContextScope(invoice.InnerChannel))
   {
    OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    var xml=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
    if(input.Operation=="validateInvoice")
    {
     var result=invoice.controlInvoiceXML(xml);
     if(result==null)throw new InvalidOperationException();if(result.code!="000")throw ProviderRejection(result.code,result.explanation,result.cause,input);return new{ok=true};
    }
    var response=invoice.sendInvoice(new[]{new ObroTia.InvoiceWS.InputDocument{xmlContent=xml,documentUUID=input.Uuid,documentId=input.Number,documentDate=input.Date,localId="",destinationUrn=input.Receiver,sourceUrn=input.Sender}});
    if(response==null||response.Length!=1||response[0]==null)throw new InvalidOperationException();
    if(response[0].code!="000")throw ProviderRejection(response[0].code,response[0].explanation,response[0].cause,input);
    return new{accepted=true,invoiceId=input.Uuid,number=input.Number};
   }
  }finally{invoice.Abort();}
 }
 /// <summary>
 /// The client is already logged in and the header carries the session id. taxpayerLabels and users
 /// both call CheckUser but return different fields. validateInvoice only checks the XML locally
 /// and makes no network call. Among the operations Outgoing lets through, only sendInvoice reaches
 /// the final SendInvoice call.
 /// </summary>
 private static object EdmOutgoing(BridgeInput input,ObroTia.InvoiceWsEdm.EFaturaEDMPortClient client,ObroTia.InvoiceWsEdm.REQUEST_HEADERType header)
 {
  if(input.Operation=="taxpayerLabels")
  {
   // A null reply is treated as no matching users.
   var users=client.CheckUser(new ObroTia.InvoiceWsEdm.CheckUserRequest{REQUEST_HEADER=header,USER=new ObroTia.InvoiceWsEdm.GIBUSER{IDENTIFIER=input.ReceiverTaxId}})??new ObroTia.InvoiceWsEdm.GIBUSER[0];
   return new{labels=users.Select(u=>Header(u,"ALIAS","IDENTIFIER","UNIT","TITLE")).ToArray()};
  }
  if(input.Operation=="users")
  {
   var users=client.CheckUser(new ObroTia.InvoiceWsEdm.CheckUserRequest{REQUEST_HEADER=header,USER=new ObroTia.InvoiceWsEdm.GIBUSER{IDENTIFIER=input.ReceiverTaxId}})??new ObroTia.InvoiceWsEdm.GIBUSER[0];
   return new{eInvoiceRegistered=users.Length>0,users=users.Select(u=>Header(u,"ALIAS","IDENTIFIER","TYPE")).ToArray()};
  }
  if(input.Operation=="outgoingStatus")
  {
   var response=client.GetInvoiceStatus(new ObroTia.InvoiceWsEdm.GetInvoiceStatusRequest{REQUEST_HEADER=header,INVOICE=new ObroTia.InvoiceWsEdm.INVOICE{UUID=input.Uuid,ID=input.Number}});
   return Header(response.INVOICE_STATUS,"STATUS","STATUS_DESCRIPTION","GIB_STATUS_CODE","GIB_STATUS_DESCRIPTION");
  }
  if(input.Operation=="validateInvoice")
  {
   // The XML is only checked locally: it must be well-formed base64 XML whose root local name is
   // Invoice.
   SecureInvoice(input.Content);return new{ok=true};
  }
  // The decoded bytes are sent as-is. The sender and receiver tax ids and aliases appear both in
  // the request and in the invoice header.
  var response2=client.SendInvoice(new ObroTia.InvoiceWsEdm.SendInvoiceRequest{REQUEST_HEADER=header,SENDER=new ObroTia.InvoiceWsEdm.SendInvoiceRequestSENDER{vkn=input.SenderTaxId,alias=input.Sender},RECEIVER=new ObroTia.InvoiceWsEdm.SendInvoiceRequestRECEIVER{vkn=input.ReceiverTaxId,alias=input.Receiver},INVOICE=new[]{new ObroTia.InvoiceWsEdm.INVOICE{UUID=input.Uuid,ID=input.Number,HEADER=new ObroTia.InvoiceWsEdm.INVOICEHEADER{SENDER=input.SenderTaxId,FROM=input.Sender,RECEIVER=input.ReceiverTaxId,TO=input.Receiver},CONTENT=new ObroTia.InvoiceWsEdm.base64Binary{Value=Convert.FromBase64String(input.Content)}}}});
  // RETURN_CODE 0 is the only value accepted as success.
  if(response2==null||response2.REQUEST_RETURN==null||response2.REQUEST_RETURN.RETURN_CODE!=0)throw new InvalidOperationException();
  return new{accepted=true,invoiceId=input.Uuid,number=input.Number};
 }
 /// <summary>
 /// Needs credentials already set on the client. taxpayerLabels and users query aliases and
 /// registration. Every other operation first parses the invoice, so validateInvoice checks the
 /// same mapping that a send would use.
 /// </summary>
 private static object UyumsoftOutgoing(BridgeInput input,ObroTia.Uyumsoft.IntegrationClient client)
 {
  if(input.Operation=="taxpayerLabels")
  {
   var aliases=client.GetUserAliasses(input.ReceiverTaxId);
   if(aliases==null||!aliases.IsSucceded||aliases.Value==null)throw new InvalidOperationException();
   return new{pk=aliases.Value.ReceiverboxAliases,gb=aliases.Value.SenderboxAliases,dispatchPk=aliases.Value.DespatchReceiverboxAliases,dispatchGb=aliases.Value.DespatchSenderboxAliases};
  }
  if(input.Operation=="users")
  {
   // For archive invoices an empty alias is passed instead of Receiver.
   var response=client.IsEInvoiceUser(input.ReceiverTaxId,input.Archive?"":input.Receiver);
   if(response==null||!response.IsSucceded)throw new InvalidOperationException();
   // Both fields carry the same single value from the reply.
   return new{eInvoiceRegistered=response.Value,serviceRegistered=response.Value};
  }
  if(input.Operation=="outgoingStatus")
  {
   var response=client.GetOutboxInvoiceStatusWithLogs(new[]{input.Uuid});
   if(response==null||!response.IsSucceded)throw new InvalidOperationException();return new{items=response.Value.Select(v=>Header(v,"Status","StatusCode","Message","InvoiceId")).ToArray()};
  }
  // XmlSerializer requires the root to be Invoice in the UBL Invoice-2 namespace. SecureInvoice
  // checks only the local name, so a root in another namespace passes there but fails here with
  // InvalidOperationException.
  var document=SecureInvoice(input.Content);
  var serializer=new XmlSerializer(typeof(ObroTia.Uyumsoft.InvoiceType),new XmlRootAttribute("Invoice"){Namespace="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"});
  ObroTia.Uyumsoft.InvoiceType invoice;using(var reader=new XmlNodeReader(document.DocumentElement))invoice=(ObroTia.Uyumsoft.InvoiceType)serializer.Deserialize(reader);
  // Validation succeeds only after deserialization has succeeded; nothing is sent.
  if(input.Operation=="validateInvoice")return new{ok=true};
  ObroTia.Uyumsoft.EArchiveInvoiceInformation archiveInfo=null;
  // "ELEKTRONIK" selects electronic delivery; any other value, null included, selects Manuel.
  if(input.Archive){archiveInfo=new ObroTia.Uyumsoft.EArchiveInvoiceInformation{DeliveryType=input.DeliveryType=="ELEKTRONIK"?ObroTia.Uyumsoft.InvoiceDeliveryType.Electronic:ObroTia.Uyumsoft.InvoiceDeliveryType.Manuel};
    // InternetInfo is a JSON string deserialized into the proxy's internet-sales type, and it is
    // skipped when empty.
    if(!string.IsNullOrEmpty(input.InternetInfo)){archiveInfo.InternetSalesInfo=Json.Deserialize<ObroTia.Uyumsoft.InternetSalesInformation>(input.InternetInfo);}}
  // Sends one invoice with the Automated scenario, an empty LocalDocumentId and Receiver as the
  // target alias.
  var response2=client.SendInvoice(new[]{new ObroTia.Uyumsoft.InvoiceInfo{Invoice=invoice,TargetCustomer=new ObroTia.Uyumsoft.CustomerInfo{Alias=input.Receiver},Scenario=ObroTia.Uyumsoft.InvoiceScenarioChoosen.Automated,LocalDocumentId="",EArchiveInvoiceInfo=archiveInfo}});
  if(response2==null||!response2.IsSucceded||response2.Value==null||response2.Value.Length!=1)throw new InvalidOperationException();
  var result=response2.Value[0];
  // Id is read by reflection. An empty Id is accepted; a non-empty Id must equal Uuid exactly,
  // using ordinal comparison.
  if(Str(Get(result,"Id"))!=""&&Str(Get(result,"Id"))!=input.Uuid)throw new InvalidOperationException();
  return new{accepted=true,invoiceId=input.Uuid,number=input.Number};
 }
 /// <summary>
 /// Decodes base64 content and loads it with DTDs prohibited, no resolver and a
 /// 20,000,000-character cap. Any root whose local name is not Invoice, in any namespace, throws
 /// ArgumentException.
 /// </summary>
 private static XmlDocument SecureInvoice(string content)
 {
  var document=new XmlDocument{XmlResolver=null};
  using(var stream=new MemoryStream(Convert.FromBase64String(content))){using(var reader=XmlReader.Create(stream,new XmlReaderSettings{XmlResolver=null,DtdProcessing=DtdProcessing.Prohibit,MaxCharactersInDocument=20000000})){document.Load(reader);}}
  if(document.DocumentElement==null||document.DocumentElement.LocalName!="Invoice")throw new ArgumentException();return document;
 }
 private static bool IsSentArchive(string operation)
 {
  return operation=="sentQuery"||operation=="sentDownload"||operation=="cancelArchive";
 }
 /// <summary>
 /// For smart, the Archive flag chooses the e-archive service on InvoiceEndpoint or the document
 /// query service on Endpoint. Every other provider rejects cancelArchive. uyumsoft and edm handle
 /// query and download, and gib handles only sentQuery.
 /// </summary>
 private static object SentArchive(BridgeInput input)
 {
  if(input.Provider=="smart")
  {
   if(input.Archive)
   {
    var client=new ObroTia.EArchiveInvoiceWS.EArchiveInvoiceWSClient(Binding(input.InvoiceEndpoint,soap12:true),new EndpointAddress(input.InvoiceEndpoint));
    try{using(new OperationContextScope(client.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
     // A cancel succeeds when the code is "000" or "0". Explanation and Date are passed unchanged.
     if(input.Operation=="cancelArchive"){var response=client.cancelInvoice(input.Uuid,input.Explanation,input.Date);if(response==null||(response.code!="000"&&response.code!="0"))throw new InvalidOperationException();return new{accepted=true};}
     // Exactly one document is required, and its UUID must equal the request's Uuid by ordinal
     // comparison. Format is sent only for downloads; queries send "NONE".
     var document=client.QueryInvoice("Document_UUID",input.Uuid,input.Operation=="sentDownload"?input.Format:"NONE");if(document==null||document.documents==null||document.documents.Length!=1||document.documents[0].document_uuid!=input.Uuid)throw new InvalidOperationException();
     // The cast to object gives both arms of the conditional a common type.
     return input.Operation=="sentDownload"?(object)new{content=Bytes(document.documents[0].document_content)}:Header(document.documents[0],SentHeaderFields);
    }}finally{client.Abort();}
   }
   var sent=new ObroTia.QueryDocumentWS.QueryDocumentWSClient(Binding(input.Endpoint,soap12:true),new EndpointAddress(input.Endpoint));
   try{using(new OperationContextScope(sent.InnerChannel)){OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name]=Headers(input);
    // Same checks as the archive branch, but against the outbox query.
    var document=sent.QueryOutboxDocument("Document_UUID",input.Uuid,input.Operation=="sentDownload"?input.Format:"NONE");if(document==null||document.documents==null||document.documents.Length!=1||document.documents[0].document_uuid!=input.Uuid)throw new InvalidOperationException();
    return input.Operation=="sentDownload"?(object)new{content=Bytes(document.documents[0].document_content)}:Header(document.documents[0],SentHeaderFields);
   }}finally{sent.Abort();}
  }
  if(input.Operation=="cancelArchive")throw new ArgumentException();
  if(input.Provider=="uyumsoft")
  {
   var client=new ObroTia.Uyumsoft.IntegrationClient(Binding(input.Endpoint,true),new EndpointAddress(input.Endpoint));
   client.ClientCredentials.UserName.UserName=input.Username;client.ClientCredentials.UserName.Password=input.Password;
   try
   {
    // A PDF is requested only when Format is exactly "PDF"; any other value downloads the invoice
    // data.
    if(input.Operation=="sentDownload"){var data=input.Format=="PDF"?client.GetOutboxInvoicePdf(input.Uuid):client.GetOutboxInvoiceData(input.Uuid);if(data==null||!data.IsSucceded||data.Value==null)throw new InvalidOperationException();return new{content=Bytes(data.Value.Data)};}
    // Exactly one status entry must come back for the UUID.
    var result=client.GetOutboxInvoiceStatusWithLogs(new[]{input.Uuid});if(result==null||!result.IsSucceded||result.Value==null||result.Value.Length!=1)throw new InvalidOperationException();
    return Header(result.Value[0],"Status","StatusCode","Message","InvoiceId","EnvelopeStatusCode");
   }finally{client.Abort();}
  }
  if(input.Provider=="edm")
  {
   // Logs in separately, as Edm does, and uses its own REASON text.
   var client=new ObroTia.InvoiceWsEdm.EFaturaEDMPortClient(Binding(input.Endpoint),new EndpointAddress(input.Endpoint));
   try
   {
    var header=new ObroTia.InvoiceWsEdm.REQUEST_HEADERType{SESSION_ID="0",CLIENT_TXN_ID=Guid.NewGuid().ToString(),APPLICATION_NAME="Quantum ERP · Web App",CHANNEL_NAME="CANLI",COMPRESSED="N",HOSTNAME="Web App",REASON="Giden e-belge sorgusu",ACTION_DATE=DateTime.Now,ACTION_DATESpecified=true};
    var login=client.Login(new ObroTia.InvoiceWsEdm.LoginRequest{REQUEST_HEADER=header,USER_NAME=input.Username,PASSWORD=input.Password});
    if(login==null||string.IsNullOrEmpty(login.SESSION_ID))throw new InvalidOperationException();header.SESSION_ID=login.SESSION_ID;
    // sentQuery returns the status fields; sentDownload continues below.
    if(input.Operation=="sentQuery"){var status=client.GetInvoiceStatus(new ObroTia.InvoiceWsEdm.GetInvoiceStatusRequest{REQUEST_HEADER=header,INVOICE=new ObroTia.InvoiceWsEdm.INVOICE{UUID=input.Uuid,ID=input.Number}});if(status==null||status.INVOICE_STATUS==null)throw new InvalidOperationException();return Header(status.INVOICE_STATUS,"STATUS","STATUS_DESCRIPTION","GIB_STATUS_CODE","GIB_STATUS_DESCRIPTION","RESPONSE_CODE","RESPONSE_DESCRIPTION");}
    // Looks up one outgoing invoice by UUID and ID with full content, as PDF or XML.
    var document=client.GetInvoice(new ObroTia.InvoiceWsEdm.GetInvoiceRequest{REQUEST_HEADER=header,INVOICE_SEARCH_KEY=new ObroTia.InvoiceWsEdm.GetInvoiceRequestINVOICE_SEARCH_KEY{DIRECTION="OUT",UUID=input.Uuid,ID=input.Number,LIMIT=1,LIMITSpecified=true},HEADER_ONLY="N",INVOICE_CONTENT_TYPE=input.Format=="PDF"?ObroTia.InvoiceWsEdm.INVOICE_CONTENT_TYPE.PDF:ObroTia.InvoiceWsEdm.INVOICE_CONTENT_TYPE.XML});
    // The single result must carry the requested UUID.
    if(document==null||document.Length!=1||document[0].UUID!=input.Uuid)throw new InvalidOperationException();return new{content=Bytes(document[0].CONTENT.Value)};
   }finally{client.Abort();}
  }
  // Returns the raw applicationResponse text unparsed, whereas Gib's status path parses it through
  // ResponseStatus.
  if(input.Provider=="gib"&&input.Operation=="sentQuery")
  {
   var client=new ObroTia.GibCanliEfaturaServisi.EFaturaPortTypeClient(Binding(input.Endpoint,false,true),new EndpointAddress(input.Endpoint));
   try{var response=client.getApplicationResponse(new ObroTia.GibCanliEfaturaServisi.getAppRespRequestType{instanceIdentifier=input.Uuid});if(response==null||string.IsNullOrWhiteSpace(response.applicationResponse))throw new InvalidOperationException();return new{applicationResponse=response.applicationResponse};}finally{client.Abort();}
  }
  // Covers every remaining combination, including gib with sentDownload and any unknown provider.
  throw new ArgumentException();
 }
}
