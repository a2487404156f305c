/*
 * Reads and changes station pump definitions and their free counter movements for the current
 * company. It also builds the daily counter list and a per-pump movement view from those movements
 * and from shift retail sales. Each write method checks the request scope and opens a serializable
 * transaction. It calls the supplied demand callback before reading and again just before commit,
 * and locks and version-checks the pump row when one exists. Only then does it write, log an audit
 * entry and commit. A pump that is absent or outside the caller's scope is reported as
 * ErpAccessDeniedException, not as a plain not-found error.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class StationPumpStore
{
 private SqlConnection connection;
 private StationPumpContext context;
 private int timeout;
 /// <summary>
 /// LEFT JOIN so a pump whose material row is gone still comes back; PumpScope depends on
 /// m.MalzemeId being NULL in that case.
 /// </summary>
 private const string PumpJoins=" LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId ";
 /// <summary>
 /// Links a shift detail row d to its shift, the shift's warehouse, the shift-company link,
 /// material and customer. RetailScope and the delete check use the aliases v, sw, so, rm and rc
 /// defined here, so they must change together.
 /// </summary>
 private const string RetailJoins=" LEFT JOIN dbo.IstasyonVardiya v ON v.Id=d.VardiyaId " +
  " LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId" +
  " LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
  " LEFT JOIN dbo.Malzemeler rm ON rm.MalzemeId=d.MalzemeId" +
  " LEFT JOIN dbo.Cariler rc ON rc.CariId=d.CariId ";
 public StationPumpStore(SqlConnection connection,StationPumpContext context,int timeout)
 {this.connection=connection;this.context=context;this.timeout=timeout;}
 private SqlCommand Query(string sql,SqlTransaction tx=null)
 {SqlCommand result=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};
 result.Parameters.AddWithValue("@company",context.Company);return result;}
 private string MaterialScope(SqlCommand q,string alias)
 {return SqlAccessScope.Material(q,context.Access,alias);}
 /// <summary>
 /// A pump passes when it belongs to the company and either has no material (NULL or &lt;=0), or
 /// its material row no longer exists, or the material belongs to the company and meets the
 /// caller's material access scope.
 /// </summary>
 private string PumpScope(SqlCommand q)
 {return "p.SirketKodu=@company AND (ISNULL(p.MalzemeId,0)<=0 OR m.MalzemeId IS NULL OR (m.SirketKodu=@company AND "+MaterialScope(q,"m")+"))";}
 private static string Version(Dictionary<string,object> row){return CardRecordValues.Version(row);}
 private static Dictionary<string,object> Wire(Dictionary<string,object> row)
 {Dictionary<string,object> result=CardRecordValues.GridRow(row,"Id");result["version"]=Version(row);return result;}
 /// <summary>
 /// A scope mismatch means the session changed since the screen loaded, so the request is rejected
 /// with 409.
 /// </summary>
 private void DemandScope(string scope)
 {if(scope!=context.Scope)throw new CardRuleException(
  "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409,null);}
 /// <summary>
 /// SingleOrDefault returns null on zero rows, which happens both for an unknown id and for a pump
 /// filtered out by PumpScope; either case becomes access denied.
 /// </summary>
 private async Task<Dictionary<string,object>> Pump(int id,SqlTransaction tx,CancellationToken ct)
 {if(id<=0)throw new ArgumentException("Pompa seçin.");
 // Inside a transaction the row is read WITH(UPDLOCK,HOLDLOCK), so it stays locked until commit;
 // without a transaction it is a plain read.
 using(SqlCommand q=Query("",tx))
 {q.CommandText="SELECT p.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Brm1 MaterialUnit"+
  " FROM dbo.IstasyonPompaTanimlari p"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+PumpJoins+" WHERE p.Id=@id AND "+PumpScope(q);
 q.Parameters.AddWithValue("@id",id);var rows=await SqlRowReader.Read(q,ct);
 return rows.SingleOrDefault()??throw new ErpAccessDeniedException();}}
 /// <summary>
 /// Optimistic concurrency: the version the client saw must equal the version of the freshly locked
 /// row, otherwise 409.
 /// </summary>
 private async Task<Dictionary<string,object>> LockedPump(int id,string version,SqlTransaction tx,CancellationToken ct)
 {Dictionary<string,object>row=await Pump(id,tx,ct);
 if(Version(row)!=version)throw new CardRuleException(
  "Pompa başka bir işlemde değişmiş. Listeyi yenileyin.",409,null);
 return row;}
 internal async Task<object> Detail(int id,CancellationToken ct)
 {Dictionary<string,object> row=await Pump(id,null,ct);return Wire(row);}
 internal Task<object> Materials(string search,int skip,CancellationToken ct,string sort=null,bool descending=false,string filters=null,int pageSize=100)
 {return MaterialSelectionReader.Read(connection,context.Company,context.Access,timeout,
  MaterialSelectionMode.All,search,skip,ct,sort,descending,filters,pageSize);}
 /// <summary>
 /// Id 0 creates a pump and a positive Id updates one. Negative ids are rejected before any
 /// transaction starts.
 /// </summary>
 internal async Task<object> Save(StationPumpSave input,Func<CancellationToken,Task> demand,CancellationToken ct)
 {DemandScope(input.Scope);if(input.Id<0)throw new ArgumentException("Geçersiz pompa.");
 await using(SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct))
 {await demand(ct);Dictionary<string,object>? before=null;
 // A missing client version is compared as an empty string.
 if(input.Id>0)before=await LockedPump(input.Id,input.Version??string.Empty,tx,ct);
 // A positive material must exist in the company and in the caller's scope; HOLDLOCK keeps it from
 // vanishing before commit. A negative material is only accepted when it equals the pump's current
 // value.
 int? material=input.MalzemeId;if(material>0)
 {using(SqlCommand q=Query("",tx))
 {q.CommandText="SELECT m.MalzemeId FROM dbo.Malzemeler m WITH(HOLDLOCK)"+
  " WHERE m.MalzemeId=@material AND m.SirketKodu=@company AND "+MaterialScope(q,"m");
 q.Parameters.AddWithValue("@material",material.Value);var rows=await SqlRowReader.Read(q,ct);
 // An unreadable material is still allowed only when the pump already had this same material id
 // and the earlier read returned null for both its name and code.
 if(rows.Count!=1&&(before==null||Convert.ToInt32(before["MalzemeId"])!=material||before["MalzemeAdi"]!=null||
  before["MalzemeKodu"]!=null))throw new ErpAccessDeniedException();}}
 else if(material<0&&(before==null||Convert.ToInt32(before["MalzemeId"])!=material))
  throw new ArgumentException("Geçerli malzeme seçin veya alanı temizleyin.");
 // Null text inputs are stored as empty strings, and a null material is stored as 0.
 Dictionary<string,object> values=new Dictionary<string,object>
 {{"Tbc",input.Tbc??string.Empty},{"Cpu",input.Cpu??string.Empty},{"YakitTipi",input.YakitTipi??string.Empty},
 {"MalzemeId",material??0},{"Aciklama",input.Aciklama??string.Empty}};
 // SirketKodu is set only on insert, so an update never moves a pump to another company.
 if(before==null)values["SirketKodu"]=context.Company;
 SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"IstasyonPompaTanimlari",timeout,ct),values,before==null);
 // The id returned here, new or existing, is used both for the audit entry and for the response.
 int id=await SqlRecordWriter.Write(connection,tx,"IstasyonPompaTanimlari","Id",input.Id,values,timeout,ct);
 await Audit(tx,id,"Pompa tanımı kaydedildi",before==null,false,ErpBusinessLog.Fields(
  ("TBC",input.Tbc),("CPU",input.Cpu),("Yakıt Tipi",input.YakitTipi),("Açıklama",input.Aciklama)),ct);
 // Demand is checked again so a permission lost during the transaction still prevents the commit.
 await demand(ct);await tx.CommitAsync(ct);return new{success=true,idValue=id};}}
 /// <summary>
 /// Null-safe equality on Tbc and Cpu: two NULLs count as equal, and a NULL on one side only does
 /// not.
 /// </summary>
 private static string Pair(string left,string right){return $"(({left}.Tbc={right}.Tbc OR ({left}.Tbc IS NULL AND {right}.Tbc IS NULL))" +
  $" AND ({left}.Cpu={right}.Cpu OR ({left}.Cpu IS NULL AND {right}.Cpu IS NULL)))";}
 /// <summary>
 /// Refuses to delete a pump that has free movements or shift detail rows with the same Tbc/Cpu.
 /// Those shift rows are counted when the shift's company is this company or when the shift has no
 /// company set anywhere.
 /// </summary>
 internal async Task<object> Delete(StationPumpCommand input,Func<CancellationToken,Task> demand,CancellationToken ct)
 {DemandScope(input.Scope);await using(SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct))
 {await demand(ct);Dictionary<string,object> before=await LockedPump(input.Id,input.Version,tx,ct);
 using(SqlCommand q=Query("",tx))
 {q.Parameters.AddWithValue("@id",input.Id);
 // Two result sets in one round trip, free movements first and shift rows second; the locks keep
 // new matching rows from appearing before the delete.
 q.CommandText="SELECT TOP(1) Id FROM dbo.IstasyonPompaSerbestHareketler WITH(UPDLOCK,HOLDLOCK) WHERE PompaId=@id;"+
  "SELECT TOP(1) d.Id FROM dbo.IstasyonVardiyaDetay d WITH(UPDLOCK,HOLDLOCK)"+
  " JOIN dbo.IstasyonPompaTanimlari p ON p.Id=@id LEFT JOIN dbo.IstasyonVardiya v WITH(HOLDLOCK) ON v.Id=d.VardiyaId"+
  " LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id "+
  " WHERE "+Pair("d","p")+" AND (((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR"+
  " (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode IS NULL))";
 // The pump counts as linked when either result set returns at least one row.
 using(SqlDataReader reader=await q.ExecuteReaderAsync(ct))
 {bool linked=await reader.ReadAsync(ct);await reader.NextResultAsync(ct);linked|=await reader.ReadAsync(ct);
 if(linked)throw new CardRuleException("Pompa hareketi veya bağlı vardiya satırı bulunduğu için pompa silinemez.",409,null);}
 // The delete repeats the company filter, and anything other than exactly one affected row is
 // turned into 409.
 q.CommandText="DELETE dbo.IstasyonPompaTanimlari WHERE Id=@id AND SirketKodu=@company";int done=await q.ExecuteNonQueryAsync(ct);
 if(done!=1)throw new CardRuleException("Pompa silinemedi.",409,null);
 await Audit(tx,input.Id,"Pompa tanımı silindi",false,true,ErpBusinessLog.Fields(
  ("TBC",before["Tbc"]),("CPU",before["Cpu"]),("Yakıt Tipi",before["YakitTipi"]),
  ("Malzeme",ErpBusinessLog.RecordName(before["MalzemeKodu"],before["MalzemeAdi"])),
  ("Açıklama",before["Aciklama"])),ct);await demand(ct);await tx.CommitAsync(ct);return new{success=true};}}}
 /// <summary>
 /// Quantity and direction are validated before any database work.
 /// </summary>
 internal async Task<object> AddMovement(StationPumpMovement input,Func<CancellationToken,Task> demand,CancellationToken ct)
 {DemandScope(input.Scope);StationPumpRules.DemandMovement(input.Quantity,input.Direction);
 // Constructing SqlDateTime throws for dates outside the SQL datetime range, which is turned into
 // a readable argument error.
 try{new SqlDateTime(input.Date);}catch(SqlTypeException){throw new ArgumentException("Tarih ERP kolonunun izin verdiği aralıkta olmalıdır.");}
 await using(SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct))
 {await demand(ct);Dictionary<string,object> pump=await LockedPump(input.PumpId,input.PumpVersion,tx,ct);
 // Tbc and Cpu are copied from the locked pump row rather than taken from the client.
 Dictionary<string,object> values=new Dictionary<string,object>
 {{"PompaId",input.PumpId},{"Tbc",pump["Tbc"]},{"Cpu",pump["Cpu"]},{"Tarih",input.Date},
 {"FisNo",input.Number??string.Empty},{"Miktar",input.Quantity},{"GirisCikisKodu",input.Direction},
 {"Aciklama",input.Description??string.Empty}};
 SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"IstasyonPompaSerbestHareketler",timeout,ct),values,true);
 // Id 0 makes the writer insert a new movement.
 int id=await SqlRecordWriter.Write(connection,tx,"IstasyonPompaSerbestHareketler","Id",0,values,timeout,ct);
 await Audit(tx,id,"Pompa serbest hareketi eklendi",true,false,MovementAudit(values),ct);
 await demand(ct);await tx.CommitAsync(ct);return new{success=true,idValue=id};}}
 /// <summary>
 /// The pump is locked and version-checked first, even though only the movement is deleted.
 /// </summary>
 internal async Task<object> DeleteMovement(StationPumpMovementDelete input,Func<CancellationToken,Task> demand,CancellationToken ct)
 {DemandScope(input.Scope);await using(SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct))
 {await demand(ct);await LockedPump(input.PumpId,input.PumpVersion,tx,ct);
 // Requiring PompaId=@pump rejects a movement id that belongs to a different pump.
 var rows=await SqlRowReader.Read(connection,tx,"SELECT * FROM dbo.IstasyonPompaSerbestHareketler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND PompaId=@pump",timeout,ct,
  ("@id",input.Id),("@pump",input.PumpId));
 Dictionary<string,object> row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
 if(Version(row)!=input.Version)throw new CardRuleException("Pompa hareketi değişmiş. Listeyi yenileyin.",409,null);
 using(SqlCommand q=Query("DELETE dbo.IstasyonPompaSerbestHareketler WHERE Id=@id AND PompaId=@pump",tx))
 {q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@pump",input.PumpId);int done=await q.ExecuteNonQueryAsync(ct);
 if(done!=1)throw new CardRuleException("Hareket silinemedi.",409,null);
 await Audit(tx,input.Id,"Pompa serbest hareketi silindi",false,true,MovementAudit(row),ct);
 await demand(ct);await tx.CommitAsync(ct);return new{success=true};}}}
 /// <summary>
 /// Called with the insert values on add and with the database row on delete, so both need every
 /// key read here.
 /// </summary>
 private static string MovementAudit(IReadOnlyDictionary<string,object> row)
 {return ErpBusinessLog.Fields(("Tarih",row["Tarih"]),("Fiş No",row["FisNo"]),("TBC",row["Tbc"]),
  ("CPU",row["Cpu"]),("Miktar (litre)",row["Miktar"]),("Giriş/Çıkış",row["GirisCikisKodu"]),("Açıklama",row["Aciklama"]));}
 /// <summary>
 /// Every pump and movement change is logged under the station pump category with the update
 /// action; added and deleted mark the kind of change.
 /// </summary>
 private Task Audit(SqlTransaction tx,int id,string description,bool added,bool deleted,string details,CancellationToken ct)
 {return ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,ErpLogCatalog.StationPump,ErpLogCatalog.Update,id,description,added,ct,deleted,details:details);}
 /// <summary>
 /// Shift rows are matched by warehouse company, or by the shift-company link when the warehouse
 /// has none; department, material and customer access also apply. Unlike the delete check, rows
 /// with no company at all are excluded here.
 /// </summary>
 private string RetailScope(SqlCommand q)
 {return "((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company))" +
  " AND "+SqlAccessScope.Department(q,context.Access,"v")+
  " AND (ISNULL(d.MalzemeId,0)<=0 OR (rm.SirketKodu=@company AND "+MaterialScope(q,"rm")+"))"+
  " AND (ISNULL(d.CariId,0)<=0 OR (rc.SirketKodu=@company AND "+SqlAccessScope.Customer(q,context.Access,"rc")+"))";}
 private static void Dates(SqlCommand q,DateTime day)
 {if(day.Date==DateTime.MaxValue.Date)throw new ArgumentException("Geçerli tarih seçin.");
 q.Parameters.Add("@start",SqlDbType.DateTime2).Value=day.Date;
 q.Parameters.Add("@end",SqlDbType.DateTime2).Value=day.Date.AddDays(1).AddMilliseconds(-1);}
 internal async Task<List<Dictionary<string,object>>> List(DateTime day,CancellationToken ct)
 {using(SqlCommand q=Query(""))
 {Dates(q,day);string retail=RetailScope(q);string pump=PumpScope(q);
 // Free movements are signed by GirisCikisKodu: +100 in and 30 out before the day give an opening
 // sum of 100*1 + 30*-1 = 70. The sums are NULL when no rows match.
 q.CommandText="SELECT p.*,m.Adi MalzemeAdi,"+
  "(SELECT SUM(h.Miktar*CAST(h.GirisCikisKodu AS decimal(19,0))) FROM dbo.IstasyonPompaSerbestHareketler h WHERE h.PompaId=p.Id AND h.Tarih<@start) OncekiGunAcilisDiger,"+
  "(SELECT SUM(h.Miktar*CAST(h.GirisCikisKodu AS decimal(19,0))) FROM dbo.IstasyonPompaSerbestHareketler h WHERE h.PompaId=p.Id AND h.Tarih<=@end) SonSayacDiger,"+
  "(SELECT SUM(d.Litre) FROM dbo.IstasyonVardiyaDetay d"+RetailJoins+" WHERE "+Pair("d","p")+" AND d.Tarih<@start AND "+retail+") PerakendeSatisOncekiGun,"+
  "(SELECT SUM(d.Litre) FROM dbo.IstasyonVardiyaDetay d"+RetailJoins+" WHERE "+Pair("d","p")+" AND d.Tarih<=@end AND "+retail+") PerakendeSatis"+
  " FROM dbo.IstasyonPompaTanimlari p"+PumpJoins+" WHERE "+pump+" ORDER BY p.Tbc,p.Cpu,p.Id";
 var rows=await SqlRowReader.Read(q,ct);
 // StationPumpRules turns the two free-movement sums and the two retail sums into opening, closing
 // and difference values.
 foreach(Dictionary<string,object>row in rows)
 {StationPumpCounter result=StationPumpRules.Counter(row["OncekiGunAcilisDiger"] as decimal?,row["PerakendeSatisOncekiGun"] as decimal?,
   row["SonSayacDiger"] as decimal?,row["PerakendeSatis"] as decimal?);
 row["OncekiGunAcilis"]=result.Opening;row["SonSayac"]=result.Closing;row["Fark"]=result.Difference;row["id"]=row["Id"];}
 return rows.Select(row=>CardRecordValues.GridRow(row,"Id")).ToList();}}
 /// <summary>
 /// A repeatable-read transaction keeps the pump, movements and sales consistent with each other;
 /// passing tx also locks the pump row.
 /// </summary>
 internal async Task<object> Movements(int id,DateTime day,CancellationToken ct)
 {await using(SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct))
 {Dictionary<string,object> pump=await Pump(id,tx,ct);
 // Returns every movement up to the end of the day, not only that day's, ordered by date then id.
 using(SqlCommand manual=Query("SELECT * FROM dbo.IstasyonPompaSerbestHareketler WHERE PompaId=@id AND Tarih<=@end ORDER BY Tarih,Id",tx))
 {Dates(manual,day);manual.Parameters.AddWithValue("@id",id);var moves=await SqlRowReader.Read(manual,ct);decimal?input=null,output=null;
 // Direction 1 fills Giren and -1 fills Cikan; input and output totals stay null when no movement
 // of that direction has a quantity.
 var moveRows=moves.Select(row=>{var result=Wire(row);decimal?q=row["Miktar"] as decimal?;int? d=row["GirisCikisKodu"] as int?;
  result["Giren"]=d==1?q:null;result["Cikan"]=d==-1?q:null;
  if(d==1&&q.HasValue)input=(input??0)+q.Value;if(d==-1&&q.HasValue)output=(output??0)+q.Value;return result;}).ToList();
 using(SqlCommand retail=Query("",tx))
 {Dates(retail,day);retail.Parameters.AddWithValue("@id",id);
 // Sales are shift rows whose Tbc/Cpu match the pump and that pass RetailScope, up to the end of
 // the day.
 retail.CommandText="SELECT d.Id,d.Faturalayan,d.Plaka,d.Tutar,d.CariId,d.Cpu,d.Fiyat,d.Tbc,d.VeresiyeOnayladi,d.Litre,d.FisNo,d.Kodu,"+
  "CASE WHEN d.CariId>0 THEN rc.Adi ELSE N'' END CariAdi,d.Personel,d.Tarih,d.FiloAdi,d.MalzemeId,rm.Adi MalzemeAdi"+
  " FROM dbo.IstasyonVardiyaDetay d"+RetailJoins+" JOIN dbo.IstasyonPompaTanimlari p ON p.Id=@id"+
  " WHERE "+Pair("d","p")+" AND d.Tarih<=@end AND "+RetailScope(retail)+" ORDER BY d.Id";
 // Only decimal Litre values are added; quantity stays null when none are present.
 var sales=await SqlRowReader.Read(retail,ct);decimal? quantity=null;
 foreach(Dictionary<string,object>row in sales){row["id"]=row["Id"];if(row["Litre"] is decimal quantityValue)
  quantity=(quantity??0)+quantityValue;}
 StationPumpMovementSummary summary=StationPumpRules.Movements(quantity,input,output);
 // The transaction is committed only after every read has finished, then the pump, rows and
 // summary are returned.
 await tx.CommitAsync(ct);return new{pump=Wire(pump),movements=moveRows,sales=sales.Select(row=>(Dictionary<string,object>)CardRecordValues.GridRow(row,"Id")).ToList(),summary};}}}}}
