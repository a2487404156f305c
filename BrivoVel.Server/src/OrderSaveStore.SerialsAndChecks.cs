/*
 * Pre-shipment and edit checks for sales orders, plus the serial-number links and description
 * edits around them. Most methods take an open SqlTransaction and filter rows by context.Company.
 * UPDLOCK/HOLDLOCK hints keep the rows they read locked until the caller commits or rolls back.
 * Serial links live in BelgeDetaySeriler and are matched to order lines by line ID plus the line's
 * MalzemeSeriGuid. LoadOrderSerials puts them on each line as WebSerialIds. ResolveOrderSerials
 * reads that value back as the previous selection, and WriteOrderSerials replaces the old links
 * with the resolved ones.
 */
using Microsoft.Data.SqlClient; using BrivoVel.Application; using System.Data; using System.Data.Common;
namespace BrivoVel.Server;
internal sealed partial class OrderSaveStore
{
 /// <summary>
 /// Returns the order header after the date-lock check. When loadingOrderId is positive, at least
 /// one uncancelled line must have more collected main quantity on that loading order than it
 /// already has realized. Example: collected 10 and realized 6 qualifies, but 6 and 6 does not.
 /// </summary>
 internal async Task<Dictionary<string,object?>> PreShipmentHeader(SqlTransaction t,string kind,int id,int loadingOrderId,CancellationToken ct,bool batch=false)
 {
  var header=await ReadHeader(t,kind,id,ct); if(batch){ DemandBatchHeader(kind,header); }
  // A missing or non-DateTime Tarih is rejected before LockedDate runs.
  await LockedDate(t,header.GetValueOrDefault("Tarih") as DateTime? ?? throw new CardRuleException("Sipariş tarihi eksik."),ct);
  if(loadingOrderId>0)
  {
   // A line with no collection rows sums to NULL, so the comparison fails and that line never
   // qualifies.
   var rows=await Rows(t,"SELECT TOP(1) d.ID FROM dbo.SiparisDetaylari d WITH(UPDLOCK,HOLDLOCK) WHERE d.SiparisId=@id AND ISNULL(d.KalemSevkIptal,0)=0 AND (SELECT SUM(w.ToplananAnaMiktari) FROM dbo.DepoYuklemeDetaylari w WITH(UPDLOCK,HOLDLOCK) WHERE w.SirketKodu=@company AND w.EmirId=@loading AND w.BelgeId=@id AND w.BelgeTuru IN(2,3) AND w.BelgeDetayId=d.ID)>ISNULL(d.GerceklesenAnaMiktar,0)",ct,("@id",id),("@loading",loadingOrderId),("@company",context.Company));
   if(rows.Count==0) throw new CardRuleException("Bu yükleme emrinde faturalandırılacak toplanmış sipariş miktarı bulunmuyor.");
  }
  return header;
 }
 private async Task<List<Dictionary<string,object?>>> LoadOrderSerials(SqlTransaction t,Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,CancellationToken ct)
 {
  // The method returns an empty list when no line carries a GUID, or when Schema returns no
  // columns for BelgeDetaySeriler.
  var guids=lines.Select(l=>S(l,"MalzemeSeriGuid")).Where(g=>g!="").Distinct().ToArray(); if(guids.Length==0||(await Schema(t,"BelgeDetaySeriler",ct)).Count==0) return new();
  var stored=await Rows(t,"SELECT * FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE GuidTemp IN(SELECT value FROM "+SqlXmlList.Rows("@guids")+") ORDER BY Id",ct,("@guids",SqlXmlList.Serialize(guids)));
  // Each stored link must fit its line by ID and GUID and also match the company, order, type,
  // outbound code 0, material and warehouse, with a positive serial id. Any mismatch rejects the
  // whole load.
  foreach(var row in stored){ var line=lines.SingleOrDefault(l=>N(l,"ID")==N(row,"BelgeDetayId")&&S(l,"MalzemeSeriGuid")==S(row,"GuidTemp")); if(line is null||S(row,"SirketKodu")!=context.Company||N(row,"BelgeId")!=N(header,"SiparisId")||N(row,"Turu")!=N(header,"Turu")||N(row,"GirisCikisKodu")!=0||N(row,"MalzemeId")!=N(line,"MalzemeId")||S(row,"AmbarKodu")!=S(line,"AmbarKodu")||N(row,"MalzemeSeriId")<=0) throw new CardRuleException("Sipariş seri bağlantısı kalem, şirket veya malzeme ile uyuşmuyor.");}
  foreach(var line in lines)
  {
   var ids=stored.Where(r=>N(r,"BelgeDetayId")==N(line,"ID")).Select(r=>(int)N(r,"MalzemeSeriId")).ToArray();
   // The same serial linked twice to one line is treated as corrupt data rather than quietly
   // removed.
   if(ids.Distinct().Count()!=ids.Length) throw new CardRuleException("Sipariş seri bağlantısında tekrarlı kayıt var.");
   // Lines without links get no WebSerialIds key, so a later lookup of that key returns null.
   if(ids.Length>0) line["WebSerialIds"]=ids;
  }
  return stored;
 }
 private async Task<int[]> ResolveOrderSerials(SqlTransaction t,OrderLineInput line,Dictionary<string,object?> card,Dictionary<string,object?>? previous,CancellationToken ct)
 {
  if(card.GetValueOrDefault("TeknikServisTakipli") is not true) return Array.Empty<int>();
  // Explicit SerialIds take priority, then the previous line's WebSerialIds, then an empty array.
  // The single compatible id is only considered when SerialIds is null: it comes from SerialId, or
  // else from the previous TeknikServisMalzemeId. Example: both inputs null and previous id 42
  // gives compatible 42.
  var ids=line.SerialIds??previous?.GetValueOrDefault("WebSerialIds") as int[]??Array.Empty<int>(); var compatible=line.SerialIds is null?line.SerialId??(previous is null?0:(int)N(previous,"TeknikServisMalzemeId")):0;
  // The compatible id only satisfies this requirement and is not returned. Status 400 marks this
  // as a fixable input error.
  if(ids.Length==0&&compatible==0&&!line.SerialMissingConfirmed) throw new CardRuleException("Seri takipli sipariş kalemi için seri seçin veya serisiz devam etmeyi onaylayın.",400);
  // Every chosen serial must belong to this material and company. Any miss is reported as an
  // access denial, not as a validation message.
  foreach(var id in ids) if((await Rows(t,"SELECT Id FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company",ct,("@id",id),("@material",line.MaterialId),("@company",context.Company))).Count!=1) throw new ErpAccessDeniedException();
  return ids;
 }
 private async Task<int?> ResolveProductionSerial(SqlTransaction t,OrderLineInput line,Dictionary<string,object?> card,Dictionary<string,object?>? previous,CancellationToken ct)
 {
  if(card.GetValueOrDefault("TeknikServisTakipli") is not true) return null;
  // A value of 0 from both the input and the previous link means no production serial is set.
  var id=line.ProductionSerialId??(previous is null?0:(int)N(previous,"MalzemeUretimSeriNoIdBaglantisi")); if(id==0) return null;
  // The serial is joined to its material within the same company, and that material row goes
  // through Card before the id is accepted.
  var material=(await Rows(t,"SELECT m.* FROM dbo.TeknikServisMalzemeler s WITH(HOLDLOCK) JOIN dbo.Malzemeler m WITH(HOLDLOCK) ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=s.SirketKodu WHERE s.Id=@id AND s.SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  Card(material,false,false); return id;
 }
 private async Task RemoveOrderSerials(SqlTransaction t, Dictionary<string,object?> line,CancellationToken ct)
 {
  // Lines without a GUID never had links written, so there is nothing to delete.
  if(S(line,"MalzemeSeriGuid")=="")return;
  // The delete is limited to the outbound links (GirisCikisKodu 0) for this exact line and GUID.
  await Rows(t,"DELETE dbo.BelgeDetaySeriler WHERE SirketKodu=@company AND BelgeId=@order AND BelgeDetayId=@line AND Turu=@type AND GirisCikisKodu=0 AND GuidTemp=@guid",ct,("@company",context.Company),("@order",(int)N(line,"SiparisId")),("@line",(int)N(line,"ID")),("@type",(int)N(line,"Turu")),("@guid",S(line,"MalzemeSeriGuid")));
 }
 private async Task WriteOrderSerials(SqlTransaction t, Dictionary<string,object?> detail,int id,int order,int position,int[] ids,Dictionary<string,object?>? previous,CancellationToken ct)
 {
  // Deleting the previous links first makes a re-save replace the serial set instead of adding to
  // it.
  if(previous is not null) await RemoveOrderSerials(t,previous,ct);
  // One row is written per serial, and each copies material, warehouse, GUID and type from the
  // detail being saved.
  foreach(var serial in ids) await Write(t,"BelgeDetaySeriler","Id",new Dictionary<string,object?>{{"SirketKodu",context.Company},{"BelgeId",order},{"BelgeDetayId",id},{"MalzemeSeriId",serial},{"MalzemeId",detail["MalzemeId"]},{"AmbarKodu",detail["AmbarKodu"]},{"KalemSira",position},{"GuidTemp",detail["MalzemeSeriGuid"]},{"GirisCikisKodu",0},{"Turu",detail["Turu"]}},ct,true,0);
 }
 internal void MobileWorkflow(bool enabled)=>mobileApprovalWorkflow=enabled;
 private async Task Unshipped(SqlTransaction t,Dictionary<string,object?> line,CancellationToken ct)
 {
  // Any realized quantity on the line already blocks cancellation without a query.
  var moved=N(line,"GerceklesenMiktar")!=0||N(line,"GerceklesenAnaMiktar")!=0;
  // The HOLDLOCK range lock keeps a shipment row for this line from being inserted until the
  // transaction ends.
  if(!moved)moved=(await Rows(t,"SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id",ct,("@id",(int)N(line,"ID")))).Count>0;
  if(moved)throw new CardRuleException("Sipariş kaleminin sevk/fatura bağlantısı var; iptal işlemi yapılamaz.");
 }
 private async Task<IReadOnlyDictionary<string,List<Dictionary<string,object?>>>> RelatedRecords(SqlTransaction t,int id,CancellationToken ct)
 { var result=new SortedDictionary<string,List<Dictionary<string,object?>>>(StringComparer.Ordinal); (string table,string key,bool typed)[] targets={("YuklemeemirBelgeleri","BelgeId",true),("DepoYuklemeFis","BelgeId",true),("DepoYuklemeDetaylari","BelgeId",true),("UretimPlanlama","SiparisId",false),("IsTanimlari","SiparisId",false)}; foreach(var(table,key,typed)in targets){var cols=await Rows(t,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@table)",ct,("@table","dbo."+table));if(!cols.Any(r=>S(r,"name")==key))continue;if(typed&&!cols.Any(r=>S(r,"name")=="BelgeTuru"))continue;var rows=await Rows(t,$"SELECT TOP(5001) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@id"+(typed?" AND BelgeTuru IN(2,3)":""),ct,("@id",id));if(rows.Count>5000)throw new CardRuleException("Siparişin bağlı kayıt sayısı desteklenen sınırı aşıyor; kısmi işlem yapılmadı.");if(rows.Any(r=>S(r,"SirketKodu")!=""&&S(r,"SirketKodu")!=context.Company))throw new ErpAccessDeniedException();result[table]=rows.OrderBy(BrivoVel.Application.CardRecordValues.Version,StringComparer.Ordinal).ToList();} return result; }
 internal async Task<string?> EditRestriction(SqlTransaction t,OrderGraph graph,CancellationToken ct)
 { await LockedDate(t,(DateTime)graph.Header["Tarih"],ct); try{ await ValidateEditable(t,graph,false,ct); return null; }catch(CardRuleException) { return "Bu siparişin özel mali veya bağlı kayıt düzenlemesi bu ekranda henüz desteklenmiyor."; } }
 internal async Task<OrderSaveReceipt> SaveMetadata(string kind,int id,OrderMetadataInput input,CancellationToken ct,Func<Task> reauthorize)
 { if(input.Scope!=context.Scope||string.IsNullOrEmpty(input.Version)||input.Lines==null||input.Lines.Length>500||input.Lines.Any(l=>l==null||l.Id<=0)||input.Lines.Select(l=>l.Id).Distinct().Count()!=input.Lines.Length)throw new ArgumentException("Sipariş kapsamı, sürümü veya kalem listesi geçersiz.");foreach(var s in new[]{input.DocumentNumber,input.SpecialCode})if(s==null||s.Length>100)throw new ArgumentException("Belge/özel kod uzunluğu geçersiz.");if(input.Description==null||input.PrivateDescription==null||input.Description.Length>2000||input.PrivateDescription.Length>2000||input.Lines.Any(l=>l.Description==null||l.Description.Length>1000||l.DetailDescription==null||l.DetailDescription.Length>4000))throw new ArgumentException("Sipariş açıklama uzunluğu geçersiz.");mobileApprovalWorkflow=input.MobileApproval; await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try{ var graph=await LoadGraph(t,kind,id,ct); DemandVersion(graph,input.Version); await LockedDate(t,(DateTime)graph.Header["Tarih"],ct); if(!graph.Lines.Select(l=>(int)N(l,"ID")).Order().SequenceEqual(input.Lines.Select(l=>l.Id).Order()))throw new ErpAccessDeniedException(); foreach(var mid in graph.Lines.Select(l=>(int)N(l,"MalzemeId")).Where(i=>i>0).Distinct()){var material=(await Rows(t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",mid),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();Card(material,false,false);} var actor=context.UserName+" · Web App"; await Write(t,"Siparisler","SiparisId",new Dictionary<string,object?>{{"BelgeNo",input.DocumentNumber},{"Ozelkod",input.SpecialCode},{"Aciklama",input.Description},{"GizliAciklama",input.PrivateDescription},{"DuzeltenKullaniciId",context.UserId},{"DuzeltenKullaniciAdiSoyadi",actor},{"DuzeltmeZamani",DateTime.Now}},ct,false,id); foreach(var line in input.Lines) await Write(t,"SiparisDetaylari","ID",new Dictionary<string,object?>{{"Aciklama",line.Description},{"DetayAciklama",line.DetailDescription}},ct,true,line.Id); await Write(t,"Log","Id",new Dictionary<string,object?>{{"Tarih",DateTime.Now},{"Header","Web App · Sipariş açıklamaları değiştirildi"},{"Details","Web App · Sipariş No: "+S(graph.Header,"No")},{"KullaniciId",context.UserId},{"KullaniciAdiSoyadi",actor},{"SirketKodu",context.Company},{"ModuleNo",3},{"ProgramNo",2},{"KayitId",id},{"Ekleme",false},{"Degistirme",true},{"Silme",false},{"OncekiHaliHtml",RecordAuditHtml.Create("Sipariş",graph.Header,graph.Lines,context.Company,actor)}},ct); verifySource(); await reauthorize(); await tx.CommitAsync(ct); return new(id,S(graph.Header,"No"),false);}catch{await Rollback(t);throw;} }
 private async Task<List<Dictionary<string,object?>>> WorkflowRows(SqlTransaction t,OrderGraph graph,string action,CancellationToken ct)
 { var id=(int)N(graph.Header,"SiparisId");
  // "warehouse" and "shipments" return the same collection rows, with material and collector
  // details joined in.
  if(action is "warehouse" or "shipments")return await Rows(t,"SELECT d.*,m.Kodu,m.Adi,f.ToplayanKullaniciAdi,f.ToplamaZamani FROM dbo.DepoYuklemeDetaylari d WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu LEFT JOIN dbo.DepoYuklemeFis f ON f.Id=d.DepoyuklemeFisId AND f.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.BelgeId=@id AND d.BelgeTuru IN(2,3) ORDER BY d.Id",ct,("@company",context.Company),("@id",id));
  if(action=="work-order")return await WorkDependencies(t,id,ct);
  if(action=="production-plan")return await Rows(t,"SELECT * FROM dbo.UretimPlanlama WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND SiparisId=@id ORDER BY Id",ct,("@company",context.Company),("@id",id));
  // Unknown actions are rejected instead of returning an empty list.
  throw new ArgumentException("Sipariş bağlı işlem türü geçersiz."); }
}
