/*
 * Copies selected accounting vouchers from the current company database into a target company
 * database in one serializable transaction. For each voucher, the accounts it uses are matched by
 * code in the target or created there. The header and lines are then inserted with remapped ids,
 * and the source voucher is marked as transferred. The shared connection moves between databases
 * through UseDatabase, and the transaction field is set only while Transfer runs. On failure it
 * rolls back, and it always switches the connection back to the source database.
 */
using BrivoVel.Application;
using System.Data;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed partial class AccountingVoucherStore {

/// <summary>
/// Each tuple names a table, its voucher-id column and its status column. Akreditifler appears
/// three times, once for each of its voucher-id/status column pairs.
/// </summary>
internal static readonly (string Table,string Column,string Status)[] SourceLinks = [("Belgeler","MuhasebeFisId","Muhasebelesti"),("KasaFisleri","MuhasebeFisId","Muhasebelesti"),("BankaFisleri","MuhasebeFisId","Muhasebelesti"),("BankaHareketleri","MuhasebeFisId","Muhasebelesti"),("CekSenetBordrolari","MuhasebeFisId","Muhasebelesti"),("CariHareketFisleri","MuhasebeFisId","Muhasebelesti"),("DekontFisleri","MuhasebeFisId","Muhasebelesti"),("MalzemeFisleri","MuhasebeFisId","Muhasebelesti"),("KrediKartHarcama","MuhasebeFisId","Muhasebelesti"),("DemirbasBelgeleri","MuhasebeFisId","Muhasebelesti"),("DemirbasAmortisman","MuhasebeFisId","Muhasebelesti"),("MasrafDagilimFisleri","MuhasebeFisId","Muhasebelesti"),("EntegrasyonEvrimTemp","MuhasebeFisId","Muhasebelesiti"),("Akreditifler","MuhasebeFisId","Muhasebelesti"),("Akreditifler","MuhasebeFisIdIlkAcilis","MuhasebelestiIlkAcilis"),("Akreditifler","MuhasebeFisIdKesinlesme","MuhasebelestiKesinlesme"),("AkreditifOdemePlani","OdemeMuhasebeFisId","OdemeMuhasebelesti")];

internal async Task Transfer(AccountingVoucherTransfer input,AccountingTransferTarget target,CancellationToken ct,Func<SqlTransaction,Task>? beforeCommit=null){
// The input must be confirmed and must match the current scope and target id. The Serializable
// level holds read ranges until commit or rollback.
if(!input.Confirmed||input.Scope!=context.Scope||input.TargetId!=target.Id)throw new ArgumentException("Aktarım onayı ve kapsamı geçersiz.");verifySource();var sourceDb=connection.Database;using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{transaction=tx;
 // The version is recomputed from the current source and target state. If it differs from the
 // preview's version, the data changed since the preview and the call fails with 409.
 if(input.Version!=Version(await TransferState(input.Ids,target,ct)))throw new CardRuleException("Kaynak veya hedef kayıtları değişti. Aktarım önizlemesini yenileyin.",409);
 // Each distinct nonzero HesapId/KarsiHesap is looked up in the source company; Single throws if
 // it is absent. UPDLOCK,HOLDLOCK keeps the target code lookup and a possible insert atomic.
 // Example: lines with HesapId 5 and KarsiHesap 0 map only 5. The connection returns to the source
 // database so the next source read works.
 foreach(var id in input.Ids.Order()){var header=await Header(id,ct);var lines=await Details(id,ct);var accountMap=new Dictionary<int,int>();foreach(var aid in lines.SelectMany(l=>new[]{I(l,"HesapId"),I(l,"KarsiHesap")}).Where(i=>i>0).Distinct()){var source=(await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WHERE Id=@id AND SirketKodu=@company",ct,("@id",aid),("@company",context.Company))).Single();await UseDatabase(target.Database,ct);var store=new AccountingVoucherStore(connection,target.Context,timeout,verifySource){transaction=tx};var rows=await store.Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code",ct,("@company",target.Context.Company),("@code",source["Kod"]));if(rows.Count==0){var accountValues=source.Where(p=>p.Key!="Id").ToDictionary(p=>p.Key,p=>p.Value);accountValues["SirketKodu"]=target.Context.Company;accountMap[aid]=await store.Write("MuhasebeHesapPlani",0,accountValues,ct);await ErpBusinessLog.Write(connection,tx,timeout,target.Context.Company,context.UserId,context.UserName,11,1,accountMap[aid],"Şirket aktarımı muhasebe hesabı",true,ct);}else accountMap[aid]=I(rows.Single(),"Id");await UseDatabase(sourceDb,ct);}
   // The header keeps all source columns except Id, and company, transfer and audit fields are
   // overwritten. Write with id 0 returns the new voucher id.
   await UseDatabase(target.Database,ct);var destination=new AccountingVoucherStore(connection,target.Context,timeout,verifySource){transaction=tx};var values=header.Where(p=>p.Key!="Id").ToDictionary(p=>p.Key,p=>p.Value);values["SirketKodu"]=target.Context.Company;values["SirketAktarildi"]=true;values["SonAktarilanSirket"]=target.Name;values["EkleyenKullaniciId"]=context.UserId;values["EkleyenKullaniciAdiSoyadi"]=context.UserName+" · Web App";values["EklemeZamani"]=DateTime.Now;values["Kaydeden"]=context.UserName+" · Web App";values["KayitTarihi"]=DateTime.Now;var newId=await destination.Write("MuhasebeFisleri",0,values,ct);
   // Only columns that exist in the target detail table are copied. A KarsiHesap of 0 stays 0, and
   // project and cost-center ids come from the first item of TransferReference.
   var detailColumns=(await SqlRecordSchema.Read(connection,tx,"MuhasebeFisDetaylari",timeout,ct)).Select(r=>S(r,"name")).ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(var line in lines){var lv=line.Where(p=>p.Key!="Id"&&detailColumns.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);lv["FisId"]=newId;lv["SirketKodu"]=target.Context.Company;lv["HesapId"]=accountMap[I(line,"HesapId")];lv["KarsiHesap"]=I(line,"KarsiHesap")>0?accountMap[I(line,"KarsiHesap")]:0;lv["ProjeKoduId"]=(await TransferReference("ProjeKodlari",I(line,"ProjeKoduId"),sourceDb,target,ct)).Item1;lv["MasrafMerkeziId"]=(await TransferReference("MasrafMerkezleri",I(line,"MasrafMerkeziId"),sourceDb,target,ct)).Item1;lv["KaynakBelgeTuru"]=0;lv["KaynakBelgeReferans"]=0;lv["KayıtEden"]=context.UserName+" · Web App";lv["KayitTarihi"]=DateTime.Now;await destination.Write("MuhasebeFisDetaylari",0,lv,ct);}
   await ErpBusinessLog.Write(connection,tx,timeout,target.Context.Company,context.UserId,context.UserName,11,1,newId,"Şirketten muhasebe fişi aktarımı",true,ct);
   // The source voucher is updated in the same transaction, so a later failure also undoes this
   // flag.
   await UseDatabase(sourceDb,ct);await Write("MuhasebeFisleri",id,new(){["SirketAktarildi"]=true,["SonAktarilanSirket"]=target.Name,["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,id,"Şirkete muhasebe fişi aktarımı",false,ct);
 }
 // The callback runs inside the open transaction before commit, and the source is verified again
 // just before committing.
 if(beforeCommit!=null)await beforeCommit(tx);verifySource();await tx.CommitAsync(ct);
}catch{await tx.RollbackAsync(CancellationToken.None);throw;}finally{transaction=null;if(connection.Database!=sourceDb){using var reset=new SqlCommand("USE "+Quote(sourceDb),connection,tx.Connection==null?null:tx);await reset.ExecuteNonQueryAsync(CancellationToken.None);}}}}
