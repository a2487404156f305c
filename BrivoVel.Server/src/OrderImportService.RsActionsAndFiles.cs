/*
 * Carries out commands on RS projects and their attached documents, each write inside one
 * serializable transaction on the company connection. Every entry point first demands a permission
 * for RsMode and resolves the user's customer scope. It then reads the project through RsRow under
 * that scope. A writing command compares Hash of the freshly read row with the Version the client
 * sent and fails with 409 when they differ, so changes based on a stale view are refused. RsAction
 * dispatches on an action string and hands its order case to RsOrder, which builds and saves a
 * sales order from the project's positions; the file methods work on RsDokuman rows tied to the
 * project by RsId.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class OrderImportService{
/// <summary>
/// Delete needs the Cikar right and an admin user, while every other action needs Duzenle. The
/// request must also carry the current Scope and a Confirmed flag, or access is denied before any
/// database work.
/// </summary>
internal async Task<object> RsAction(int id,string action,RsCommand input,CancellationToken ct){ErpIdentity user=await Demand(RsMode,action=="delete"?"Cikar":"Duzenle",ct);if(input.Scope!=Scope||!input.Confirmed)throw new ErpAccessDeniedException();if(action=="delete"&&!user.Admin)throw new ErpAccessDeniedException();CustomerAccess access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);await using var c=menu.SirketBaglantisiOlustur();
// Serializable isolation plus the named lock on "RS:"+id keep two requests for the same project
// from interleaving between the version check and the writes.
await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);await Lock(c,tx,"RS:"+id,ct);var row=await RsRow(c,tx,id,access,ct);if(Hash(row)!=input.Version)throw new CardRuleException("RS projesi değişti. Yenileyip tekrar deneyin.",409);
// Each branch fills updates with RSProject columns, which are written together after the switch.
// orderId stays null unless the order branch runs.
var updates=new Dictionary<string,object?>();int? orderId=null;
switch(action){
// A customer id that is missing from this company is reported as access denied, the same as one
// that fails Allowed for the user's scope.
case "customer":var customers=await Read(c,tx,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",ct,("@company",menu.SirketNo),("@id",input.CustomerId));var customer=customers.SingleOrDefault()??throw new ErpAccessDeniedException();
if(!Allowed(customer,access,true))throw new ErpAccessDeniedException();updates["CariId"]=input.CustomerId;break;
case "production":updates["IsEmriVerildi"]=true;updates["DurumuYazi"]="Üretime Gönderildi.";break;
case "complete":updates["TamamlandiKapandi"]=true;updates["DurumuYazi"]="Tamamlandı.";break;
// Changes no column. It only checks that the project's SiparisId points to an existing order of
// Turu 2 in this company, then goes on to the notification below.
case "invoice-notice":if(Int(row,"SiparisId")<=0||(await Read(c,tx,"SELECT SiparisId FROM dbo.Siparisler WITH(HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=2",ct,("@id",Int(row,"SiparisId")),("@company",menu.SirketNo))).Count!=1)
throw new CardRuleException("Önce geçerli bir sipariş oluşturun.",409);break;
// Priority 1 to 3 indexes the text array, and slot 0 is never used. For example, 2 stores
// OncelikDurumu 2 and the text Acil.
case "priority":if(input.Priority is<1 or>3)throw new ArgumentException("Öncelik geçersiz.");updates["OncelikDurumu"]=input.Priority;
updates["OncelikDurumuYazi"]=new[]{"","Normal","Acil","Çok Acil"}[input.Priority];break;
case "edit":if(input.Description is null||input.Description.Length>2000)throw new ArgumentException("Açıklama en fazla 2000 karakter olabilir.");updates["Aciklama"]=input.Description;break;
// Positions are read with update and hold locks and hashed against DetailsVersion, so the list the
// material is applied to is the one the client saw.
case "materials":var positions=await Read(c,tx,"SELECT * FROM dbo.RsPos WITH(UPDLOCK,HOLDLOCK) WHERE prj_Ref=@ref ORDER BY Id",ct,("@ref",Int(row,"prj_Ref")));
if(Hash(positions)!=input.DetailsVersion)throw new CardRuleException("RS pozisyonları değişti. Ayrıntıları yenileyin.",409);
var materials=await Read(c,tx,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",input.MaterialId),("@company",menu.SirketNo));
var material=materials.SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(material,access,false))throw new ErpAccessDeniedException();
// With AllPositions the material goes to every position; otherwise only to the position whose Id
// equals PositionId. These writes target RsPos, so updates stays empty and RSProject is not
// rewritten.
var targets=input.AllPositions?positions:positions.Where(p=>Int(p,"Id")==input.PositionId).ToList();if(targets.Count==0)throw new ArgumentException("Malzeme bağlanacak pozisyonu seçin.");
foreach(var p in targets)await Write(c,tx,"RsPos","Id",Int(p,"Id"),new(){["MalzemeId"]=input.MaterialId},ct);break;
// CariId is filled only when the project has none, because RsOrder has already rejected a
// different customer when one is linked.
case "order":orderId=await RsOrder(c,tx,row,input,ct);if(Int(row,"CariId")==0)updates["CariId"]=input.CustomerId;updates["SiparisId"]=orderId;updates["SiparisOlustu"]=true;updates["DurumuYazi"]="Sipariş Oluştu.";break;
// Child rows in RsPos and RSItems are removed by prj_Ref before the project itself. If the
// company-filtered project delete does not hit exactly one row, the exception leaves the child
// deletes uncommitted as well.
case "delete":{foreach(var table in new[]{"RsPos","RSItems"}){await using var cmd=new SqlCommand($"DELETE dbo.{table} WHERE prj_Ref=@ref",c,tx){CommandTimeout=settings.CommandTimeoutSeconds};cmd.Parameters.AddWithValue("@ref",Int(row,"prj_Ref"));await cmd.ExecuteNonQueryAsync(ct);}
await using var del=new SqlCommand("DELETE dbo.RSProject WHERE Id=@id AND SirketKodu=@company",c,tx);del.Parameters.AddWithValue("@id",id);del.Parameters.AddWithValue("@company",menu.SirketNo);if(await del.ExecuteNonQueryAsync(ct)!=1)throw new ErpAccessDeniedException();break;}
default:throw new ArgumentException("RS komutu bulunamadı.");}
if(updates.Count>0)await Write(c,tx,"RSProject","Id",id,updates,ct);
// The notification text uses the client and customer titles from the row as read before the
// updates, and is cut to 500 characters. An order gets OncelikTuru 1; production and
// invoice-notice get 2.
if(action is "order" or "production" or "invoice-notice"){string message=(action=="order"?"Yeni Sipariş Oluştu.":action=="production"?"Siparişi , Üretime Gönderdi.":"RS siparişi için fatura taslağı açtı. ")+Text(row,"prj_ClientTitle")+" "+Text(row,"prj_CustomerTitle");if(message.Length>500)message=message[..500];await Write(c,tx,"BildirimMerkezi","Id",0,new(){["Konu"]=message,["Aciklama"]=message,["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=user.DisplayName+" · Web App",["Turu"]=5,["OlusturanKullanici"]=user.Id,["Tarih"]=DateTime.Now,["SirketKodu"]=menu.SirketNo,["OncelikTuru"]=action=="order"?1:2,["YetkiliBildirimi"]=false},ct);}
// For delete, the log gets a full document description taken from the removed row; other actions
// log only the article.
var actionName = action == "delete" ? ErpBusinessLog.Document(row.GetValueOrDefault("prj_Date"), row.GetValueOrDefault("prj_Article"),
"RS Entegrasyon", Num(row, "prj_CurrencyTotal"), ErpBusinessLog.RecordName(row.GetValueOrDefault(
"CariKodu"), row.GetValueOrDefault("CariAdi")), null, null, row.GetValueOrDefault("Aciklama"),
"Kaynak döviz tutarı (döviz ref " + Text(row, "prj_CurrencyRef") + ")") : "Rs Proje: " +
Text(row, "prj_Article");
    // The log is written in the same transaction, so it is kept only if the action commits.
    await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, menu.SirketNo, user.Id,
user.UserName, 40, 1, id, "RS · " + action, false, ct, action == "delete",
null, actionName);
    // Permission is demanded again just before commit; if it now fails, the undisposed transaction
    // is dropped with every write above.
    await Demand(RsMode, action == "delete" ? "Cikar" : "Duzenle", ct);
await tx.CommitAsync(ct);return new{OrderId=orderId,Message="RS işlemi tamamlandı."};}

/// <summary>
/// Needs the Ekle right and refuses a project whose SiparisOlustu is already true. The customer is
/// the project's CariId when set, otherwise input.CustomerId. No customer at all, or a client id
/// that differs from the linked one, is rejected.
/// </summary>
private async Task<int> RsOrder(SqlConnection c,SqlTransaction t,Dictionary<string,object?> row,RsCommand input,CancellationToken ct){await Demand(RsMode,"Ekle",ct);if(row.GetValueOrDefault("SiparisOlustu") is bool used&&used)throw new CardRuleException("Zaten sipariş oluşturulmuş.",409);var context=await orders.ImportContext(OrderImportRules.Program(RsMode),ct,"Ekle");var customerId=Int(row,"CariId")>0?Int(row,"CariId"):input.CustomerId;if(customerId<=0)throw new ArgumentException("Önce cari hesap bağlayın.");if(Int(row,"CariId")>0&&input.CustomerId>0&&input.CustomerId!=customerId)throw new ArgumentException("Sipariş carisi RS projesinin bağlı carisiyle aynı olmalıdır.");var positions=await Read(c,t,"SELECT * FROM dbo.RsPos WITH(UPDLOCK,HOLDLOCK) WHERE prj_Ref=@ref ORDER BY Id",ct,("@ref",Int(row,"prj_Ref")));
// Every line gets one unit price: the currency total minus VAT, divided by the summed position
// quantities. For example, total 1200 and VAT 200 give 1000; quantities 3 and 2 sum to 5, so each
// unit is priced 200. A zero sum is rejected before the division.
if(Hash(positions)!=input.DetailsVersion)throw new CardRuleException("RS pozisyonları değişti. Yeniden inceleyin.",409);var quantity=positions.Sum(p=>Num(p,"pos_Quantity"));if(quantity==0)throw new ArgumentException("RS toplam pozisyon miktarı sıfır; sipariş fiyatı hesaplanamaz.");var brut=Convert.ToDecimal((double)(row.GetValueOrDefault("prj_CurrencyTotal")??0d)-(double)(row.GetValueOrDefault("prj_Vat")??0d));var price=brut/quantity;
// A position without its own material may take one from input.Materials, keyed by the position Id.
// A position with neither fails the whole order.
var lines=new List<OrderLineInput>();foreach(var position in positions){var materialId=Int(position,"MalzemeId");if(materialId<=0&&input.Materials?.TryGetValue(Int(position,"Id"),out var selected)==true)materialId=selected;if(materialId<=0)throw new ArgumentException("Her RS pozisyonuna malzeme bağlayın.");
var materials=await Read(c,t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",materialId),("@company",context.Company));var material=materials.SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(material,context.Access,false))throw new ErpAccessDeniedException();
// Only a material taken from input.Materials is written back to the position, so the project keeps
// that link after the order.
if(Int(position,"MalzemeId")<=0)await Write(c,t,"RsPos","Id",Int(position,"Id"),new(){["MalzemeId"]=materialId},ct);
lines.Add(new(materialId,Text(material,"Brm1"),1,1m,Num(position,"pos_Quantity"),price,Num(material,"Kdv"),new decimal[6],"",0m,0m,"",input.ProjectId,0,0,"",false,OrderSaveStore.MaterialVersion(material),0,null,new InvoiceCurrency(1,1m),"local",null,null,null,null,false,null,false,null,null,null,0,""));}
// A warehouse with RehberSira 1 is preferred, otherwise the lowest ID is taken. A company with no
// warehouse cannot get an order.
var department=menu.BolumNo??"0";var warehouses=await Read(c,t,"SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID",ct,("@company",context.Company));var warehouse=warehouses.SingleOrDefault()??throw new ArgumentException("Malzeme deposu tanımlanmamış.");
// The preview of the first standard-mode numbering entry with a non-empty Preview becomes the
// order number.
var numbers=await ErpNumbering.Read(c,t,new(context.Company,context.UserId,department,5,2),ct,true);var preferred=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview.Length>0)??throw new CardRuleException("Standart sipariş numara şablonu bulunamadı.",409);
// One timestamp is used for the order dates. The callback runs in the same transaction with the
// new order id. It sets the due date to that timestamp and copies Brut into DovizGenelTutar on the
// detail rows.
var now=Now;var result=await orders.SaveImported(OrderImportRules.Program(RsMode),new(Guid.NewGuid(),Scope,"sales",preferred.Preview,now,now,customerId,department,Int(warehouse,"ID"),0,"Rs Entegrasyon","Aktarım","",Text(row,"Aciklama"),"",false,lines.ToArray(),false,preferred.Mode,preferred.Id,0,false,null,0,"",0,"",null,0,new InvoiceCurrency(1,1m),false,null,null,null,null),context,c,t,async(tx,id)=>{await using var cmd=new SqlCommand("UPDATE dbo.Siparisler SET Vade=@due WHERE SiparisId=@id; UPDATE dbo.SiparisDetaylari SET DovizGenelTutar=Brut WHERE SiparisId=@id",c,tx);cmd.Parameters.AddWithValue("@due",now);cmd.Parameters.AddWithValue("@id",id);await cmd.ExecuteNonQueryAsync(ct);},ct,true);return result.Id;}

internal async Task<object> RsUpload(int id,RsFileInput input,CancellationToken ct){ErpIdentity user=await Demand(RsMode,"Duzenle",ct);
// The 28,000,000-character base64 limit sits above the roughly 26.7 million characters that
// 20,000,000 bytes encode to. Oversized text is therefore refused before decoding, and the exact
// byte limit is checked afterwards.
if(input.Scope!=Scope||input.Content.Length>28_000_000||input.Name==null||input.Name.Length>250||input.Description.Length>2000)throw new ArgumentException("Belge en fazla 20 MB olmalı; ad/açıklama uzunluğunu kontrol edin.");
byte[] bytes;try{bytes=Convert.FromBase64String(input.Content);}catch(FormatException){throw new ArgumentException("Belge içeriği geçersiz.");}if(bytes.Length is > 20_000_000 or 0)throw new ArgumentException("Belge boyutu geçersiz.");
// Backslashes become slashes so GetFileName strips any folder part. A name that changes, such as
// a/b.pdf becoming b.pdf, is rejected rather than shortened.
string name=Path.GetFileName(input.Name.Replace('\\','/'));if(name!=input.Name)throw new ArgumentException("Yalnız dosya adını gönderin.");
await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);CustomerAccess access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);var row=await RsRow(c,tx,id,access,ct);if(Hash(row)!=input.Version)throw new CardRuleException("RS kaydı değişti. Yenileyin.",409);
// The extension comes from the checked name, and the content type is always the generic
// octet-stream. The value Write returns is sent back as the file id.
int fileId=await Write(c,tx,"RsDokuman","Id",0,new(){["Aciklama"]=input.Description,["Belge"]=bytes,["DosyaAdi"]=name,["Uzanti"]=Path.GetExtension(name),["BelgeTuru"]=0,["BelgeTuruYazi"]="",["YuklemeKonumu"]="Web App",["RsId"]=id,["KullaniciId"]=user.Id,["DosyaTuru"]="application/octet-stream"},ct);await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.UserName,40,1,id,"RS belge eklendi",true,ct);await tx.CommitAsync(ct);return new{file=fileId,message="Belge eklendi."};}
/// <summary>
/// Opens no transaction. The project row is read through the customer scope before the file lookup,
/// and its value is not used.
/// </summary>
internal async Task<(byte[] Content,string FileName)> RsDownload(int id,int file,CancellationToken ct){ErpIdentity user=await Demand(RsMode,"Oku",ct);CustomerAccess access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await RsRow(c,null,id,access,ct);
// The file must belong to this project. The stored name is passed through GetFileName again before
// it is returned.
var rows=await Read(c,null,"SELECT Belge,DosyaAdi FROM dbo.RsDokuman WHERE Id=@file AND RsId=@id",ct,("@file",file),("@id",id));var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();return((byte[])row["Belge"]!,Path.GetFileName(Text(row,"DosyaAdi").Replace('\\','/')));}
/// <summary>
/// Lists file metadata without the content. Size is 0 for empty or NULL content, and contentHash
/// covers the bytes, so Hash of a row changes when the content does. Locks are added only when a
/// transaction is given, and a null file returns all of the project's files.
/// </summary>
private Task<List<Dictionary<string,object?>>> RsFiles(SqlConnection c,SqlTransaction? t,int id,int? file,CancellationToken ct)=>Read(c,t,"SELECT Id,Aciklama,DosyaAdi,Uzanti,CASE WHEN DATALENGTH(Belge)>0 THEN DATALENGTH(Belge) ELSE 0 END size,HASHBYTES('SHA2_256',Belge) contentHash FROM dbo.RsDokuman "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE RsId=@id AND (@file IS NULL OR Id=@file) ORDER BY Id",ct,("@id",id),("@file",file));
/// <summary>
/// The file row is read under lock and hashed against input.Version before the delete. The log then
/// records the file id together with its name and description.
/// </summary>
internal async Task<object> RsDeleteFile(int id,int file,RsFileDelete input,CancellationToken ct){ErpIdentity user=await Demand(RsMode,"Cikar",ct);if(!user.Admin||input.Scope!=Scope||!input.Confirmed)throw new ErpAccessDeniedException();CustomerAccess access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);await RsRow(c,tx,id,access,ct);var row=(await RsFiles(c,tx,id,file,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();if(Hash(row)!=input.Version)throw new CardRuleException("RS belgesi değişti. Ayrıntıları yenileyin.",409);await using var d=new SqlCommand("DELETE dbo.RsDokuman WHERE Id=@file AND RsId=@id",c,tx);d.Parameters.AddWithValue("@file",file);d.Parameters.AddWithValue("@id",id);if(await d.ExecuteNonQueryAsync(ct)!=1)throw new ErpAccessDeniedException();await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.UserName,40,1,file,"RS belgesi silindi",false,ct,true,null,ErpBusinessLog.Card(file,Text(row,"DosyaAdi"),Text(row,"Aciklama")));await tx.CommitAsync(ct);return new{message="RS belgesi silindi."};} }
