/*
 * Builds print data for a material voucher, records printing, checks and stores serial selections,
 * and deletes vouchers line by line, all inside serializable SQL transactions on the store's
 * shared connection. Report returns the snapshot version along with the report tables, and
 * RecordPrint refuses to count a print if the voucher's version has changed since then. Delete
 * either opens and commits its own transaction or joins a caller's transaction on the same
 * connection. For each line, DeleteLine checks serial stock, then removes the lot movement, serial
 * rows and detail row, and may remove an emptied lot card.
 */
using System.Data; using System.Collections.Concurrent; using System.Text.Json; using System.Text.Json.Serialization; using System.Threading.Channels; using System.Xml.Linq; using System.Net.Mail; using System.Net.Security; using Microsoft.Data.SqlClient; using Microsoft.AspNetCore; using Microsoft.AspNetCore.Authentication; using Microsoft.AspNetCore.Authentication.Cookies; using Microsoft.AspNetCore.DataProtection; using Microsoft.AspNetCore.Hosting; using Microsoft.AspNetCore.Http; using Microsoft.AspNetCore.Http.Features; using Microsoft.AspNetCore.Mvc; using Microsoft.Extensions.DependencyInjection; using Microsoft.AspNetCore.RateLimiting; using Microsoft.Extensions.Caching.Memory; using Microsoft.AspNetCore.Session; using ExcelDataReader; using BrivoVel.Contracts; using BrivoVel.Application;
namespace BrivoVel.Server; internal sealed partial class MaterialVoucherStore
{
 /// <summary>
 /// Refused when the policy's HidePrices flag is set. The serializable transaction keeps the
 /// snapshot and every lookup below consistent, and it is committed only after all reads finish.
 /// </summary>
 internal async Task<MaterialVoucherPrintData> Report(int id,ReportDataCatalog catalog,IConfiguration configuration,CancellationToken ct){ if(B(policy,"HidePrices")) throw new ErpAccessDeniedException(); using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 var record=await Snapshot(id,transaction,ct);
 var header=record.Header;
 // These column lists come from empty tables and serve only to map the positional indexes used by
 // Head and Detail to column names.
 var headerColumns=catalog.Table("DataSetReport","DataTableFaturaBaslik",[]).Columns; var detailColumns=catalog.Table("DataSetReport","DataTableFaturaDetay",[]).Columns;
 // Head writes into a single header row keyed by column name. The start offsets 0, 3 and 14 leave
 // room for 3 and 11 names, so index 25 is the next free position.
 var selected=new Dictionary<string,object?>(); void Head(int index,object? value)=>selected[headerColumns[index].Name]=value;
 // The account card must be in the session scope and its Turu must not be among the hidden types,
 // or the whole report is denied. When CariId is 0 or less, the account columns stay unset.
 CopyColumns(header,"Tarih,No,BelgeNo",0,Head); if(I(header,"CariId")>0){var card=await Lookup(transaction,"Cariler","CariId",I(header,"CariId"),ct);if(!InScope(card)||context.Access.HiddenTypes.Contains((short)I(card,"Turu")))throw new ErpAccessDeniedException();CopyColumns(card,"Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel",3,Head);}
 CopyColumns(header,"Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs",14,Head);
 // The amount in words is added only when GenelToplam is not null; otherwise column 25 is left out
 // of the row.
 if(header.GetValueOrDefault("GenelToplam")!=null)Head(25,new ErpAmountWords(configuration).Turkish(N(header,"GenelToplam")));
 Head(43,MaterialVoucherRules.Mode(I(header,"Turu")).Title);
 // Source and target warehouse names fill columns 48 and 49 only for positive ids.
 if(I(header,"AmbarId")>0){var warehouse=await Lookup(transaction,"MalzemeAmbarlari","ID",I(header,"AmbarId"),ct);Head(48,S(warehouse,"Adi"));}
 if(I(header,"HedefAmbarId")>0){var warehouse=await Lookup(transaction,"MalzemeAmbarlari","ID",I(header,"HedefAmbarId"),ct);Head(49,S(warehouse,"Adi"));}
 var details=new List<Dictionary<string,object?>>();
 // Lines with zero quantity are skipped. Each remaining line gets its material id, code and name
 // in columns 0–2, and its sixteen line fields from column 3 on.
 foreach(var line in record.Lines.Where(line=>N(line,"Miktar")!=0)){var material=await Material(I(line,"MalzemeId"),transaction,ct);var row=new Dictionary<string,object?>();void Detail(int index,object? value)=>row[detailColumns[index].Name]=value;Detail(0,line.GetValueOrDefault("MalzemeId"));Detail(1,material.GetValueOrDefault("Kodu"));Detail(2,material.GetValueOrDefault("Adi"));CopyColumns(line,"Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama",3,Detail);details.Add(row);}
 await transaction.CommitAsync(ct);
 // The returned version lets RecordPrint detect edits made between this preview and the actual
 // print.
 return new(new("DataSetReport","DataTableFaturaDetay","XtraReportFatura",[catalog.Table("DataSetReport","DataTableFaturaBaslik",[selected]),catalog.Table("DataSetReport","DataTableFaturaDetay",details)]),record.Version,S(header,"No"));}
 /// <summary>
 /// Requires the matching session scope, confirmation, and the version seen at preview time,
 /// otherwise it returns 409. It increments the print counter, stamps the print time and logs the
 /// action. The snapshot is read again after the write so the caller gets the current version for
 /// later commands.
 /// </summary>
 internal async Task<object> RecordPrint(int id,MaterialVoucherCommand input,CancellationToken ct){if(input.Scope!=context.Scope||!input.Confirmed)throw new ErpAccessDeniedException();using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var record=await Snapshot(id,transaction,ct);if(record.Version!=input.Version)throw new CardRuleException("Fiş baskı önizlemesinden sonra değişmiş. Yeniden önizleyin.",409);await Write(transaction,"MalzemeFisleri","Id",id,new Dictionary<string,object?>{["YazdirlimaSayisi"]=I(record.Header,"YazdirlimaSayisi")+1,["YazdirmaZamani"]=DateTime.Now},ct);await Log(transaction,"Yazdırdı",record,record.Header,record.Lines,id,ct);var updated=await Snapshot(id,transaction,ct);await transaction.CommitAsync(ct);return new{version=updated.Version};}
 /// <summary>
 /// Builds a minimal type-26 edit and line from the stored detail values so SaveLot can be reused.
 /// It then reads the LotId that SaveLot left on the detail row; Single throws unless exactly one
 /// row matches. When a lot exists, its expiry, work order, TURU=1 and batch are overwritten.
 /// </summary>
 internal async Task ProductionLot(SqlTransaction t,int detail,Dictionary<string,object?> values,Dictionary<string,object?> material,DateTime expiry,int order,string batch,CancellationToken ct,string? serialNumber=null){var edit=new MaterialVoucherEdit(I(values,"BelgeId"),26,"",context.Scope,S(values,"No"),Convert.ToDateTime(values["Tarih"]),S(values,"BolumKodu"),0,0,0,false,"","","","",0,0,0,false,0,false,0,0,true,"manual",0,[],false,false,null);var line=new MaterialVoucherLine(detail,I(values,"MalzemeId"),N(values,"Miktar"),I(values,"BrmSira"),0,1,1,0,"local","",0,0,0,0,0,"",null,batch,expiry,"",null,null,0,"",null,0,0,"",0,false);await SaveLot(t,edit,line,detail,material,values,null,ct,serialNumber,true);var rows=await Rows(t,"SELECT LotId FROM dbo.BelgeDetaylari WHERE ID=@id AND SirketKodu=@company",ct,("@id",detail),("@company",context.Company));var row=rows.Single();if(I(row,"LotId")>0)await Write(t,"TBL_DEPO_LOTURUNYERI","ID",I(row,"LotId"),new Dictionary<string,object?>{["SKTDATE"]=expiry,["UretimIsEmriId"]=order,["TURU"]=1,["URETIMPARTINO"]=batch},ct);}
 /// <summary>
 /// Materials without TeknikServisTakipli must carry no serials. Tracked ones need at least the
 /// base quantity rounded to a whole number: Math.Round uses banker's rounding, so 2.5 requires 2
 /// serials and 3.5 requires 4. Each serial must belong to the line's material.
 /// </summary>
 async Task ValidateSerialSelection(SqlTransaction t,MaterialVoucherEdit input,MaterialVoucherLine line,Dictionary<string,object?> material,decimal baseQuantity,CancellationToken ct){if(!B(material,"TeknikServisTakipli")){if((line.SerialIds??[]).Length!=0)throw new ArgumentException("Seri takibi olmayan malzemeye seri seçilemez.");return;}if((line.SerialIds?.Length??0)<(int)Math.Round(baseQuantity,0))throw new ArgumentException(S(material,"Kodu")+" için seri sayısı ana miktardan az olamaz.");foreach(var id in(line.SerialIds??[])){var serial=await Lookup(t,"TeknikServisMalzemeler","Id",id,ct);if(I(serial,"MalzemeId")!=line.MaterialId)throw new ErpAccessDeniedException();}}
 /// <summary>
 /// Existing serial rows for the detail are deleted first, so saving replaces them rather than
 /// adding to them. All new rows share one fresh GUID. The UPDATE copies BelgeId from the detail
 /// row, which covers a new voucher whose input.Id is 0. The detail gets the GUID only when serials
 /// exist, otherwise an empty string, and gets the first serial id or 0.
 /// </summary>
 async Task SaveSerials(SqlTransaction t,MaterialVoucherEdit input,MaterialVoucherLine line,int detail,string warehouse,bool child,int position,CancellationToken ct){await Exec(t,"DELETE dbo.BelgeDetaySeriler WHERE BelgeDetayId=@detail AND SirketKodu=@company",ct,("@detail",detail),("@company",context.Company));var guid=Guid.NewGuid().ToString();foreach(var id in(line.SerialIds??[]))await Write(t,"BelgeDetaySeriler","Id",0,new Dictionary<string,object?>{["SirketKodu"]=context.Company,["BelgeId"]=input.Id==0?0:input.Id,["BelgeDetayId"]=detail,["MalzemeSeriId"]=id,["MalzemeId"]=line.MaterialId,["AmbarKodu"]=warehouse,["KalemSira"]=position,["GuidTemp"]=guid,["GirisCikisKodu"]=MaterialVoucherRules.Direction(input.Type,input.Status,child),["Turu"]=input.Type},ct);await Exec(t,"UPDATE s SET BelgeId=d.BelgeId FROM dbo.BelgeDetaySeriler s JOIN dbo.BelgeDetaylari d ON d.ID=s.BelgeDetayId WHERE d.ID=@detail AND d.SirketKodu=@company AND s.SirketKodu=@company",ct,("@detail",detail),("@company",context.Company));await Write(t,"BelgeDetaylari","ID",detail,new Dictionary<string,object?>{["MalzemeSeriGuid"]=(line.SerialIds?.Length??0)>0?guid:"",["TeknikServisMalzemeId"]=line.SerialIds?.FirstOrDefault()??0,["SeriYeniOlustu"]=false},ct);}
 /// <summary>
 /// Does nothing when the line has no lot movement. The movement row is locked, and it must point
 /// back to this line, voucher and lot location with Modul 1. A missing or mismatched row raises
 /// 409 instead of deleting some other record's movement.
 /// </summary>
 async Task RemoveLotMovement(SqlTransaction t,Dictionary<string,object?> line,CancellationToken ct){int moveId=I(line,"LotHareketId");if(moveId==0)return;var rows=await Rows(t,"SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",moveId));var move=rows.SingleOrDefault()??throw new CardRuleException("Lot hareketi bağlantısı bulunamadı.",409);if(I(move,"BelgeDetayId")!=I(line,"ID")||I(move,"IlgiliFisId")!=I(line,"BelgeId")||I(move,"LOTURUNYERIID")!=I(line,"LotId")||I(move,"Modul")!=1)throw new CardRuleException("Lot hareketi fiş kalemiyle uyuşmuyor.",409);await Exec(t,"DELETE dbo.TBL_DEPO_LOTHAREKET WHERE ID=@id",ct,("@id",moveId));}
 /// <summary>
 /// For each incoming serial (code 1) on this line, any outgoing (-1) movement of the same serial
 /// from the same warehouse blocks deletion. Child rows go before the detail row. The lot card is
 /// removed only when this line created it, and DeleteEmptyCard is told to ignore this detail.
 /// </summary>
 async Task DeleteLine(SqlTransaction t,Dictionary<string,object?> line,MaterialVoucherSnapshot snapshot,CancellationToken ct){int detail=I(line,"ID");foreach(var serial in snapshot.Serials.Where(s=>I(s,"BelgeDetayId")==detail&&I(s,"GirisCikisKodu")==1)){var movement=await Rows(t,"SELECT TOP(1) Id FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeSeriId=@serial AND GirisCikisKodu=-1 AND AmbarKodu=@warehouse",ct,("@company",context.Company),("@serial",I(serial,"MalzemeSeriId")),("@warehouse",S(serial,"AmbarKodu")));if(movement.Count>0)throw new CardRuleException("Seri stok çıkışı bulunan kalem silinemez.",409);}await RemoveLotMovement(t,line,ct);await Exec(t,"DELETE dbo.BelgeDetaySeriler WHERE SirketKodu=@company AND BelgeDetayId=@id",ct,("@company",context.Company),("@id",detail));await Exec(t,"DELETE dbo.BelgeDetaylari WHERE SirketKodu=@company AND ID=@id",ct,("@company",context.Company),("@id",detail));if(B(line,"LotYeniOlustu")&&I(line,"LotId")>0)await new LotDocumentGraphStore(connection,t,context.Company,timeout,LotDocumentGraph.MaterialVoucher).DeleteEmptyCard(I(line,"LotId"),[detail],ct);}
 /// <summary>
 /// A caller's transaction must use this store's connection. An owned transaction is opened only
 /// when none is passed, and only that one is committed here. After the version check and the
 /// deletion rules, the reference guard rejects any other table that still points at the voucher,
 /// except its own detail, serial and lot movement rows, which are removed below.
 /// </summary>
 internal async Task<object> Delete(int id,MaterialVoucherCommand input,CancellationToken ct,SqlTransaction? externalTransaction=null){if(input.Scope!=context.Scope||!input.Confirmed)throw new ArgumentException("Fiş silme onayı veya oturum kapsamı geçersiz.");if(externalTransaction is not null&&externalTransaction.Connection!=connection)throw new ArgumentException("Fiş silme aynı bağlantının transaction'ı içinde yapılmalıdır.");using SqlTransaction? ownedTransaction=externalTransaction is null?(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct):null;var t=externalTransaction??ownedTransaction!;var snapshot=await Snapshot(id,t,ct);if(snapshot.Version!=input.Version)throw new CardRuleException("Fiş veya bağlı kayıtları değişmiş. Yeniden açın.",409);MaterialVoucherRules.DemandDeletable(context.Admin,B(snapshot.Header,"MaliyetHesaplandıKapandi"),I(snapshot.Header,"UretimId"),I(snapshot.Header,"YemDusumId"));await SqlRecordReferenceGuard.DemandNone(connection,t,timeout,"MalzemeFisleri","Id",id,["MalzemeFisId","MalzemeFisiId"],(schema,table,field)=>schema=="dbo"&&((table=="BelgeDetaylari"&&field=="BelgeId")||(table=="BelgeDetaySeriler"&&field=="BelgeId")||(table=="TBL_DEPO_LOTHAREKET"&&field=="IlgiliFisId")),ct);
 // Lines are deleted before the header row. The log uses the snapshot taken before deletion, since
 // the rows no longer exist.
 foreach(var line in snapshot.Lines)await DeleteLine(t,line,snapshot,ct);await Exec(t,"DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));await Log(t,"Sildi",snapshot,snapshot.Header,snapshot.Lines,id,ct);if(ownedTransaction is not null)await t.CommitAsync(ct);return new{data=id,ok=true};}
 internal Task<object> Save(MaterialVoucherEdit input,CancellationToken ct)=>SaveCore(input,ct);
 /// <summary>
 /// Runs the same save path inside the caller's transaction and passes linkedSave through to
 /// SaveCore.
 /// </summary>
 internal Task<object> SaveLinked(MaterialVoucherEdit input,SqlTransaction transaction,Func<int,Task> linkedSave,CancellationToken ct)=>SaveCore(input,ct,transaction,linkedSave);
 /// <summary>
 /// Wraps the batch stock query for a single material and indexes the result by that id, which
 /// throws if the id is missing.
 /// </summary>
 async Task<VoucherStockData> StockSnapshot(int materialId,DateTime date,int warehouseId,int targetWarehouseId,int documentId,int type,CancellationToken ct,bool includeRankedWarehouses=false){var stocks=await StockSnapshots(new MaterialVoucherStocksRequest([materialId],documentId,type,date,warehouseId,targetWarehouseId),ct,includeRankedWarehouses);return stocks[materialId];}
}
