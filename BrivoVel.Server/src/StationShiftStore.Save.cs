/*
 * Saves a station shift header and its personnel links inside one serializable transaction. Save
 * checks the session scope and input shape, runs the demand callback, loads the stored snapshot
 * for edits and rejects a stale version. It then checks department, warehouse, chief and personnel
 * against the company's data before writing the header, an ownership row for new shifts, the
 * personnel changes and a business log entry.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class StationShiftStore
{
 public async Task<object> Save(StationShiftSave input,IReadOnlyList<string> departments,Func<CancellationToken,Task> demand,CancellationToken ct)
 {
  if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409);
  if(input.Id<0||input.Personnel is null||input.Personnel.Any(id=>id<=0)||(input.ChiefId is <0))throw new ArgumentException("Vardiya veya personel seçimi geçersiz.");
  using SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  await demand(ct);
  // Id 0 means insert, so old is null; a positive Id loads the current state for the version check
  // and the diff below.
  StationShiftSnapshot?old=input.Id>0?await Snapshot(input.Id,tx,ct):null;
  if(old!=null&&old.Version!=input.Version)throw new CardRuleException("Vardiya veya personel seçimleri değişmiş. Formu yeniden açın.",409);
  if(input.Department==null)throw new ArgumentException("Şb/Bölüm seçin.");
  // A department already stored on the edited shift is accepted even when neither the supplied
  // list nor the user's access includes it.
  bool oldScope=old!=null&&Equals(old.Header["BolumKodu"],input.Department);
  if(!oldScope&&!departments.Contains(input.Department))throw new ErpAccessDeniedException();
  if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(input.Department)&&!oldScope)throw new ErpAccessDeniedException();
  if(input.WarehouseId==null)throw new ArgumentException("Ambar seçin.");
  // The warehouse is checked against the company only when it is new or changed; stored AmbarId 5
  // with input 5 skips the query.
  bool warehouseChanged=!(old!=null&&old.Header["AmbarId"]!=null&&Convert.ToInt32(old.Header["AmbarId"])==input.WarehouseId);
  if(warehouseChanged&&(await Rows(tx,"SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",input.WarehouseId),("@company",context.Company))).Count!=1)throw new ErpAccessDeniedException();
  // HOLDLOCK under Serializable keeps the company's personnel set stable until commit.
  List<Dictionary<string,object?>> personnelRows=await Rows(tx,"SELECT PersonelId id FROM dbo.Personel WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY PersonelId",ct,("@company",context.Company));
  HashSet<int> allowed=personnelRows.Select(p=>Convert.ToInt32(p["id"])).ToHashSet();
  if(input.Personnel.Any(id=>!allowed.Contains(id)))throw new ErpAccessDeniedException();
  // A null ChiefId becomes 0, which is stored as SefId and skips the membership check; a chief
  // already on the shift is kept even if no longer in the company list.
  int chief=input.ChiefId??0;bool oldChief=old!=null&&old.Header["SefId"]!=null&&Convert.ToInt32(old.Header["SefId"])==chief;
  if(chief>0&&!allowed.Contains(chief)&&!oldChief)throw new ErpAccessDeniedException();
  string actor=context.UserName+" · Web App";
  Dictionary<string,object?> header=new(){["BolumKodu"]=input.Department,["AmbarId"]=input.WarehouseId,["SefId"]=chief,["AcilisTarihi"]=input.Opening,["KapanisTarihi"]=input.Closing,["Aciklama"]=input.Description??string.Empty};
  if(old==null){header["Kapandi"]=false;header["EkleyenKullanici"]=actor;header["EklemeTarihi"]=DateTime.Now;} else {header["DuzenleyenKullanici"]=actor;header["DuzenlemeTarihi"]=DateTime.Now;}
  var schema=await SqlRecordSchema.Read(connection,tx,"IstasyonVardiya",timeout,ct);SqlRecordSchema.Validate(schema,header,old==null);
  int shift=await Write(tx,"IstasyonVardiya","Id",input.Id,header,ct);
  if(old==null)await new StationShiftOwnership(connection,context.Company,timeout).Ensure(shift,context.UserId,tx,ct);
  HashSet<int> submitted=input.Personnel.ToHashSet();
  // Only company personnel are walked: submitted but unlinked people are inserted, linked but
  // unsubmitted ones deleted, all others left as they are.
  foreach(int person in allowed){var current=old?.Personnel.FirstOrDefault(p=>p["PersonelId"]!=null&&Convert.ToInt32(p["PersonelId"])==person);
   if(submitted.Contains(person)){if(current==null)await Write(tx,"IstasyonVardiyaPersonel","Id",0,new Dictionary<string,object?>{["VardiyaId"]=shift,["PersonelId"]=person},ct);}
   else if(current!=null)await Rows(tx,"DELETE dbo.IstasyonVardiyaPersonel WHERE Id=@id AND VardiyaId=@shift",ct,("@id",current["Id"]!),("@shift",shift));}
  await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,41,1,shift,"İstasyon vardiyası "+(old==null?"eklendi":"düzenlendi"),old==null,ct,false,null,ErpBusinessLog.Fields(("Vardiya No",shift),("Açılış",input.Opening),("Kapanış",input.Closing),("Açıklama",input.Description)),null);
  // The demand callback runs again after all writes; if it throws, the using disposes the
  // uncommitted transaction and the writes roll back.
  await demand(ct);await tx.CommitAsync(ct);return new{saved=true,id=shift};
 }
}
