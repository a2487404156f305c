/*
 * Builds SOAP requests for the Panorama IntegrationGetEntitySetWithPacketLogin operation, posts
 * them through PanoramaSoapSession, and turns the XML reply into lists of PanoramaRow
 * dictionaries. Read takes its view, entity and criteria from PanoramaIncomingRules. GenericTest
 * sends a fixed six-table packet and parses the reply only so that a rejected reply throws.
 * Customers finds customers by code within the distributor.
 */
using BrivoVel.Application;
using System.Xml.Linq;

namespace BrivoVel.Server;
internal static class PanoramaRemoteReader{
 internal static XDocument Request(PanoramaRow p,string view,string criteria){
  // Non-blank criteria are wrapped in double quotes, while blank ones send an empty Kriter. Both
  // the table and view names are set to view.
  var q=new XElement(PanoramaWire.Ns+"objPaketTanim",new XElement(PanoramaWire.Ns+("clsPaketTanim"),new XElement(PanoramaWire.Ns+"Tabloadi",view),new XElement(PanoramaWire.Ns+"Viewadi",view),new XElement(PanoramaWire.Ns+"Kriter",String.IsNullOrWhiteSpace(criteria)?"":"\u0022"+criteria+"\u0022")));
  return PanoramaSoapSession.Envelope("IntegrationGetEntitySetWithPacketLogin",[q,..PanoramaSoapSession.Credentials(p)]);}
 internal static List<PanoramaRow>Parse(XDocument document,string entity){
  // A missing result element gives a 502 CardRuleException. More than one result element makes
  // SingleOrDefault throw instead.
  var result=document.Descendants().SingleOrDefault(e=>e.Name.LocalName=="IntegrationGetEntitySetWithPacketLoginResult")??throw new CardRuleException("Panorama listeleme yanıtı okunamadı.",502);
  var ok=result.Elements().SingleOrDefault(e=>e.Name.LocalName=="IsSuccess")?.Value;
  // Success requires the exact text "true" or "1". A missing IsSuccess element yields null, which
  // also counts as failure.
  if(ok is not ("true" or "1")){
   var reason=result.Elements().SingleOrDefault(e=>e.Name.LocalName=="ResultString")?.Value.Trim();
   throw new CardRuleException(String.IsNullOrWhiteSpace(reason)?"Panorama listeleme isteğini reddetti. Servis hata açıklaması göndermedi.":reason,502);}
  if(entity=="CustomData")return CustomData(result);
  // Each child element becomes a key, matched by local name. An xsi:nil value of true or 1 maps to
  // null. Duplicate child names would make ToDictionary throw.
  return result.Descendants().Where(e=>e.Name.LocalName==entity).Select(e=>new PanoramaRow(e.Elements().ToDictionary(f=>f.Name.LocalName,f=>f.Attribute(PanoramaWire.Xsi+"nil")?.Value is "true" or "1"?(object?)null:f.Value))).ToList();}
 static List<PanoramaRow> CustomData(XElement result) {
  var rows = new List<PanoramaRow>();
  // CustomData arrives as Key/Value pair lists. Pairs without a Key are skipped, and a later
  // duplicate key overwrites an earlier one.
  foreach (var item in result.Descendants().Where(e => e.Name.LocalName is "ArrayOfClsDictionaryOfStringObject" or "ArrayOfClsDictionaryOfStringObject1")) {
   var row = new PanoramaRow();
   foreach (var pair in item.Elements()) {
    var key = pair.Elements().FirstOrDefault(e => e.Name.LocalName == "Key")?.Value;
    var value = pair.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value;
    if (key != null) row[key] = value;
   }
   if (row.Count > 0) rows.Add(row);
  }
  return rows;
 }
 internal static async Task<List<PanoramaRow>> Read(PanoramaRow p,PanoramaQuery q,CancellationToken ct){
  // Mode 8 skips the packet rules entirely. DistKodu is cast to int.
  var (view,entity,criteria)=q.Mode==8?("","",""):PanoramaIncomingRules.Packet(q,(int)p.Number("DistKodu"));
  // For invoice modes, a GenericTest failure throws before the main read starts. Mode 8 returns an
  // empty list after the test.
  if (q.Mode == 8 || PanoramaIncomingRules.InvoiceMode(q.Mode)) { await PanoramaRemoteReader.GenericTest(p, q, ct); if (q.Mode == 8) return []; }
  using var session=new PanoramaSoapSession();return Parse(await session.Post(p,"IntegrationGetEntitySetWithPacketLogin",Request(p,view,criteria),ct),entity);}
 internal static async Task GenericTest(PanoramaRow p,PanoramaQuery q,CancellationToken ct){
  var dist=(int)p.Number("DistKodu");
  // The range covers whole days, from 00:00 on Start's date to 23:59:59.999 on End's date, written
  // in ISO style 126.
  var period=" AND TRHISLEMTARIHI>=CONVERT(DATETIME, '"+q.Start.ToString("yyyy-MM-dd")+"T00:00:00.000', 126) AND TRHISLEMTARIHI<=CONVERT(DATETIME, '"+q.End.ToString("yyyy-MM-dd")+"T23:59:59.999', 126) ";
  var packet=new XElement(PanoramaWire.Ns+"objPaketTanim",new[]{("VIEWFATURAGENERIC","LNGDISTKOD = "+dist+period),("VIEWMSDBELGEDETAYISKPRO","LNGDISTKOD = "+dist+" AND EXISTS(SELECT 1 FROM VIEWFATURAGENERIC T WHERE T.LNGBELGEDETAYKOD = TBLMSDBELGEDETAYISKPRO.LNGBELGEDETAYKOD )"),("TBLMSDFATURA","LNGYIL=2024 AND BYTDURUM = 1 AND BYTTUR = 1 AND BYTBASIMKOD > 0 AND TXTMATBUNO <> '' AND BYTACIKKAPALI = 0 AND LNGDISTKOD = "+dist+period),("VIEWURUNGENERIC",""),("TBLTCPURUNALANESLESTIRME","LNGDISTKOD = "+dist),("TBLPARAMETRELER","")}.Select(item=>new XElement(PanoramaWire.Ns+("clsPaketTanim"),new XElement(PanoramaWire.Ns+"Tabloadi",item.Item1),new XElement(PanoramaWire.Ns+"Viewadi",item.Item1),new XElement(PanoramaWire.Ns+"Kriter",item.Item2=="" ? "" : "\u0022"+item.Item2+"\u0022"))));
  var data=PanoramaSoapSession.Envelope("IntegrationGetEntitySetWithPacketLogin",[packet,..PanoramaSoapSession.Credentials(p)]);
  using var session=new PanoramaSoapSession();
  // The parsed rows are discarded; the call matters only for the exceptions Parse raises.
  _=Parse(await session.Post(p,"IntegrationGetEntitySetWithPacketLogin",data,ct),"clsFaturaGeneric");}
 internal static async Task<List<PanoramaRow>> Customers(PanoramaRow p,string code,CancellationToken ct){
  // Single quotes are doubled for the SQL literal, so O'Neil becomes 'O''Neil'. A match on either
  // TXTKOD or TXTERPKOD qualifies.
  var criteria=" (LNGDISTKOD = "+(int)p.Number("DistKodu")+") AND "+("(TXTKOD='"+code.Replace("\u0027","''")+"' OR TXTERPKOD='"+code.Replace("\u0027","''")+"') ");
  using var session=new PanoramaSoapSession();return Parse(await session.Post(p,"IntegrationGetEntitySetWithPacketLogin",Request(p,"VIEWMUSTERIGENERIC",criteria),ct),"clsMusteriGeneric");}}
