/*
 * Handles Lantek nesting layouts: it costs a layout and can save those costs, turns priced jobs
 * into sales orders, unlinks and deletes those orders, and renders a layout's delivery voucher as
 * a PDF. Methods that change data work inside one SQL transaction. They read rows as dictionaries
 * through Read, change them through Write and lock the rows they check. LantekCreateOrders and
 * LantekDeleteOrders use the caller's connection and transaction and never commit.
 * LantekLayoutCalculate opens and commits its own transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class OrderImportService {
/// <summary>
/// When save is false the costs are computed and the transaction is rolled back, so nothing is
/// written. When save is true the selected ids are checked, the costs are written, the subcontract
/// flag is copied to every job, a business log entry is added and the transaction is committed.
/// </summary>
internal async Task<object> LantekLayoutCalculate(int id,LantekLayoutCommand input,bool save,CancellationToken ct,string mode="lantek-depot") {
 // Denied if prices are hidden for this user or the command's scope differs from the service
 // scope. Cost input must be present even when only previewing.
 var access=await LantekVoucherAccess(save?"Duzenle":"Oku",ct,mode); if(access.Item2["HidePrices"] is true || input.Scope!=Scope) throw new ErpAccessDeniedException(); if(input.Costs==null) throw new ArgumentException("Maliyet girdileri eksik.");
 // Serializable isolation keeps the layout and job rows hashed below unchanged until commit or
 // rollback.
 using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 var row=await LantekLayout(c,t,id,access.Item1.Access,ct); var jobs=await LantekJobs(c,t,null,null,null,access.Item1.Access,ct,id);
 // Optimistic concurrency: the client's version must equal a hash of the scope, layout and jobs as
 // read now, otherwise 409 asks for a refresh.
 if(input.Version!=Hash(new{Scope=Scope,Row=row,Jobs=jobs.ToArray()})) throw new CardRuleException("Yerleşim veya işleri değişti. Yenileyin.",409);
 // Weight is the sum of Weight × DIS_Nest_Quantity over the jobs. For example, 2.5 kg × 4 plus 1
 // kg × 10 gives 20 kg. It and the layout's SacMiktari replace any client-sent Weight and Sheets.
 var weight=jobs.Sum(r=>Num(r,"Weight")*Num(r,"DIS_Nest_Quantity")); var costs=LantekCostRules.Calculate(input.Costs with{Weight=weight,Sheets=Num(row,"SacMiktari")});
 if(!save){await t.RollbackAsync(ct);return new{Costs=costs,Weight=weight};}
 // Ids of zero or less are skipped. Any other id must exist in this company and be allowed. The
 // service must have Turu 4, and the material and scrap ids must have Turu below 4.
 foreach(var item in new[]{(Id:input.MaterialId,Service:false),(Id:input.ServiceId,Service:true),(Id:input.ScrapMaterialId,Service:false)}) if(item.Id>0){var material=(await Read(c,t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",item.Id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(material,access.Item1.Access,false)||(item.Service&&Int(material,"Turu")!=4)||(!item.Service&&Int(material,"Turu")>=4))throw new ErpAccessDeniedException();}
 // A chosen lot must belong to the chosen material, or the save fails.
 if(input.LotId>0){var lot=await LotStore.DocumentCard(c,t,input.LotId,menu.SirketNo,settings.CommandTimeoutSeconds,ct)??throw new ErpAccessDeniedException();if(Int(lot,"MalzemeID")!=input.MaterialId)throw new ArgumentException("Lot ve malzeme seçimi uyumsuz.");}
 var e=input.Costs;await Write(c,t,"LantekIsYerlesim","Id",id,new Dictionary<string,object?> {["MalzemeId"]=input.MaterialId,["KesimIscilikHizmetId"]=input.ServiceId,["HurdaMalzemeId"]=input.ScrapMaterialId,["HurdaToplamKg"]=e.ScrapQuantity,["HurdaKgFiyati"]=e.ScrapPrice,["KesimIscilikHizmetFiyat"]=e.WorkPrice,["KesimIscilikHizmetMiktar"]=e.WorkQuantity,["SacKgFiyati"]=e.SheetPrice,["SacKullaniciKg"]=e.UserWeight,["ToplamMaliyet"]=costs.StoredTotal,["KgMaliyeti"]=costs.UnitCost,["FasonGelenSaciKendinden"]=input.SubcontractOwnSheet,["FasonMaliyeti"]=e.Subcontract,["BukumMaliyeti"]=e.Bending},ct);
 // Demand runs after the writes but before commit, so if it throws nothing is committed.
 foreach(var j in jobs) await Write(c,t,"LantekIsListesi","Id",Int(j,"Id"),new Dictionary<string,object?> {["FasonGelenSaciKendinden"]=input.SubcontractOwnSheet},ct); await ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,menu.SirketNo,access.Item1.UserId,access.Item1.UserName,40,1,id,"Lantek yerleşim maliyetleri değiştirildi",false,ct,false,null,"Yerleşim "+Text(row,"Jobno"),null); await Demand(mode,"Duzenle",ct);
 await t.CommitAsync(ct);return new{Costs=costs,Message="Yerleşim maliyetleri kaydedildi."}; }
/// <summary>
/// Builds one sales order per customer (CariId) from jobs not yet tied to a document or order line,
/// and returns one receipt per order.
/// </summary>
async Task<List<object>> LantekCreateOrders(SqlConnection c,SqlTransaction t,List<Dictionary<string,object?>> rows,LantekBatchCommand input,CancellationToken ct) {
 var context=await orders.ImportContext(OrderImportRules.Program(LantekMode),ct,"Ekle");
 // Every eligible row is validated before anything is written. One row without a customer, with an
 // existing order, without a price, or with bending but no bending price rejects the whole batch.
 var available=rows.Where(r=>Int(r,"BelgeDetayId")==0 && Int(r,"SiparisDetayId")==0).ToArray(); if(available.Any(r=>Int(r,"CariId")<=0)) throw new ArgumentException("Cari hesap seçimi yapılmamış satırlar var."); if(available.Any(r=>Int(r,"SiparisId")>0)) throw new ArgumentException("Zaten sipariş oluşturulmuş satırlar var."); if(available.Any(r=>Num(r,"VerilenFiyat")==decimal.Zero)) throw new ArgumentException("Fiyat verilmemiş satırlar var."); if(available.Any(r=>r.GetValueOrDefault("BukumVar") is true && Num(r,"BukumFiyati")==decimal.Zero)) throw new ArgumentException("Büküm olup büküm fiyatı olmayan satırlar var.");
 var material=(await Read(c,t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id",ct,("@company",context.Company),("@id",input.MaterialId))).SingleOrDefault() ?? throw new ArgumentException("Sipariş malzemesi seçin."); if(!Allowed(material,context.Access,false)) throw new ErpAccessDeniedException();
 var warehouse=(await Read(c,t,"SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id",ct,("@company",context.Company),("@id",input.WarehouseId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
 // The menu's department wins over the one in the command.
 var department=menu.BolumNo ?? input.Department; var receipts=new List<object>();
 foreach(var group in available.GroupBy(r=>Int(r,"CariId"))) {
  // Numbering is read per order and uses the first standard-mode template with a preview. If there
  // is none, the call fails with 409.
  var numbers=await ErpNumbering.Read(c,t,new ErpNumberScope(context.Company,context.UserId,department,5,2),ct,true); var number=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview!="") ?? throw new CardRuleException("Standart sipariş numara şablonu bulunamadı.",409);
  var lines=new List<OrderLineInput>(); var source=group.ToArray();
  foreach(var job in source) {
   // The term price VerilenFiyatVadeli is used when positive, otherwise VerilenFiyat. Payment
   // terms are matched by VadeGunu as invariant text against OdemeKodu, and 0 is used when none
   // matches.
   var price=Num(job,"VerilenFiyatVadeli"); var terms=await Read(c,t,"SELECT TOP(1) ID FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code ORDER BY ID",ct,("@company",context.Company),("@code",Int(job,"VadeGunu").ToString(CultureInfo.InvariantCulture)));
   lines.Add(new OrderLineInput(input.MaterialId,Text(material,"Brm1"),1,1,Num(job,"DIS_Nest_Quantity"),price>0?price:Num(job,"VerilenFiyat"),Num(material,"Kdv"),new decimal[6],Text(job,"PrdRefDst"),0,0,"",input.ProjectId,0,terms.Count>0?Int(terms[0],"ID"):0,"",false,OrderSaveStore.MaterialVersion(material),0,null,new InvoiceCurrency(1,1)));
  }
  // The same timestamp serves as both the order date and the key.
  var now=Now; var key=now; var request=new OrderSaveInput(Guid.NewGuid(),Scope,"sales",number.Preview,now,key,group.Key,department,Int(warehouse,"ID"),0,"Lantek","","","","",false,lines.ToArray(),false,number.Mode,number.Id,0,false,null,0,"",0,"",null,0,new InvoiceCurrency(1,1),false);
  var receipt=await orders.SaveImported(OrderImportRules.Program(LantekMode),request,context,c,t,SaveAsync,ct,true);
  receipts.Add(receipt);
  // Runs inside the order save. It pairs stored detail lines, in ID order, with the source jobs by
  // position, so the counts must match or the save fails with 409. It then sets each line's cash
  // price to VerilenFiyat and links each job to the new order.
  async Task SaveAsync(SqlTransaction tx,int id) {
   var saved=await Read(c,tx,"SELECT ID FROM dbo.SiparisDetaylari WHERE SiparisId=@id ORDER BY ID",ct,("@id",id));
   if(saved.Count!=source.Length) throw new CardRuleException("Lantek sipariş kalemi eşlemesi uyuşmuyor.",409);
   for(var i=0;i<source.Length;i++) {await Write(c,tx,"SiparisDetaylari","ID",Int(saved[i],"ID"),new Dictionary<string,object?>{["BrmFiyatiPesin"]=Num(source[i],"VerilenFiyat")},ct);await Write(c,tx,"LantekIsListesi","Id",Int(source[i],"Id"),new Dictionary<string,object?>{["SiparisId"]=id},ct);}
   await Audit(c,tx,context,id,"Lantek sipariş aktarımı",source.Length+" iş",ct);
  }
 }
 return receipts;
}
/// <summary>
/// Handles each distinct positive SiparisId once, with no ordering between orders.
/// </summary>
async Task LantekDeleteOrders(SqlConnection c,SqlTransaction t,List<Dictionary<string,object?>> rows,CancellationToken ct) {
 var context=await orders.ImportContext(OrderImportRules.Program(LantekMode),ct,"Cikar");
 foreach(var order in rows.Select(r=>Int(r,"SiparisId")).Where(id=>id>0).Distinct()) {
  var linked=await Read(c,t,"SELECT Id FROM dbo.LantekIsListesi WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@order",ct,("@order",order));
  // Every job linked to the order must be visible to the user's access, otherwise the whole delete
  // is denied.
  var allowed=(await LantekJobs(c,t,null,null,null,context.Access,ct,null)).Select(r=>Int(r,"Id")).ToHashSet();
  if(linked.Any(r=>!allowed.Contains(Int(r,"Id")))) throw new ErpAccessDeniedException();
  // Jobs are unlinked before the order is deleted, so no job keeps pointing at a removed order.
  foreach(var r in linked) await Write(c,t,"LantekIsListesi","Id",Int(r,"Id"),new Dictionary<string,object?>{["SiparisId"]=0},ct);
  var store=new OrderSaveStore(c,context,settings.CommandTimeoutSeconds,()=>{});
  var graph=await store.LoadGraph(t,"sales",order,ct);
  // The version comes from the graph just loaded, so the delete does not conflict with it. The
  // permission check is passed in as a callback.
  await store.Apply("sales",order,"delete",new OrderActionInput(store.Version(graph),true),ct,()=>Demand(LantekMode,"Cikar",ct),false,t);
 }
}
/// <summary>
/// The layout is chosen in this order: a stored "Malzeme Fişi" layout, then MalzemeFisi.repx from
/// the legacy folder after normalizing, then the built-in XtraReportFatura template.
/// </summary>
internal async Task<MaterialVoucherPdf> LantekDepotPrint(int id,CancellationToken ct,string mode="lantek-depot") {
 if(importLayouts==null||importRenderer==null||importReportData==null) throw new CardRuleException("Rapor bileşeni kullanılamıyor.",503);var access=await LantekVoucherAccess("Oku",ct,mode);
 // Reads without a transaction. The layout must already have a delivery voucher (SarfFisId).
 using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);var row=await LantekLayout(c,null,id,access.Item1.Access,ct); if(Int(row,"SarfFisId")<=0)throw new CardRuleException("Önce teslim fişi oluşturun.",409);
 var data=await new MaterialVoucherStore(c,access.Item1,settings.CommandTimeoutSeconds,access.Item2).Report(Int(row,"SarfFisId"),importReportData,configuration,ct);
 var record=await importLayouts.DocumentLayout(1,20,"Malzeme Fişi",null,ct);byte[] layout;
 if(record==null){var path=Path.Combine(LegacyDirectory,"Dizayn","MalzemeFisi.repx");layout=File.Exists(path)?await importRenderer.NormalizeLayout(await File.ReadAllBytesAsync(path,ct),ct):await importRenderer.Template("XtraReportFatura",ct);}else layout=(byte[])record["layout"];
 var bytes=await importRenderer.Render(ReportLayoutService.ValidateLayout(layout),data.Snapshot,"pdf",1,ct);await Demand(mode,"Oku",ct);return new(bytes,data.Number,data.Version);
}
/// <summary>
/// Lock hints are added only when a transaction is given, so reads outside one take no update
/// locks.
/// </summary>
Task<List<Dictionary<string,object?>>> LantekDetails(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct)=>Read(c,t,"SELECT d.*,o.Adi OperasyonAdi,o.Aciklama OperasyonAciklama FROM dbo.IsTakibiBaslaBitir d "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"LEFT JOIN dbo.UretimOperasyonlari o ON o.Id=d.OperasyonId AND o.SirketKodu=@company WHERE d.IsId=@id ORDER BY d.Id",ct,("@company",menu.SirketNo),("@id",id));
/// <summary>
/// Returns true only when dbo.LantekIsListesi has a SirketKodu column.
/// </summary>
async Task<bool> LantekReady(SqlConnection c,SqlTransaction? t,CancellationToken ct){var r=await Read(c,t,"SELECT CASE WHEN COL_LENGTH('dbo.LantekIsListesi','SirketKodu') IS NULL THEN 0 ELSE 1 END ready",ct);return Int(r.Single(),"ready")==1;}
}
