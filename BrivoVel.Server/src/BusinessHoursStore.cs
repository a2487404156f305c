/*
 * Loads, saves and deletes one company's business-hours calendars, each a header row with weekly
 * time slots and dated exceptions that carry their own slots. Every query gets the company code as
 * @company, so callers can only see or change that company's rows. Save and Delete run in a
 * serializable transaction. They first reread the calendar through Open under lock and reject a
 * stale version string. Children are cleared before being rewritten or before the header is
 * removed, and the business log row is written before commit.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class BusinessHoursStore(SqlConnection connection, int timeout, string company){
SqlConnection conn = connection;
int commandTimeout = timeout;
string companyCode = company;
Task<List<Dictionary<string,object?>>> Read(SqlTransaction tx,string sql,CancellationToken ct,params (string Name,object? Value)[] args)=>SqlRowReader.Read(conn,tx,sql,commandTimeout,ct,[.. args,("@company",companyCode)]);
/// <summary>
/// Null values become DBNull.Value. The scalar result is the first column of the first row, which
/// is how the OUTPUT INSERTED.Id statements return new keys.
/// </summary>
async Task<object?> Execute(SqlTransaction tx,string sql,CancellationToken ct,params (string Name,object? Value)[] args){using var q=new SqlCommand(sql,conn,tx){CommandTimeout=commandTimeout};foreach(var (Name,Value) in args)q.Parameters.AddWithValue(Name,Value??DBNull.Value);q.Parameters.AddWithValue("@company",companyCode);return await q.ExecuteScalarAsync(ct);}
/// <summary>
/// Runs without a transaction.
/// </summary>
internal async Task<object> List(CancellationToken ct){var rows=await Read(null,"SELECT Id id,Kod,Ad,GecerlilikBaslangici,GecerlilikBitisi,Aktif FROM dbo.IsletmeCalismaTakvimi WHERE SirketKodu=@company ORDER BY Kod,Id",ct);return rows;}
/// <summary>
/// HOLDLOCK keeps the header row locked until the caller's transaction ends, so the version read
/// here stays current through Save or Delete. SingleOrDefault throws if more than one row matches.
/// </summary>
internal async Task<(BusinessHoursCalendar Calendar,string Version)> Open(int id,SqlTransaction tx,CancellationToken ct){var rows=await Read(tx,"SELECT * FROM dbo.IsletmeCalismaTakvimi WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));var row=rows.SingleOrDefault()?? throw new CardRuleException("Takvim bulunamadı veya bu şirkete ait değil.",StatusCodes.Status404NotFound);
var times=await Read(tx,"SELECT s.* FROM dbo.IsletmeCalismaTakvimiSaat s JOIN dbo.IsletmeCalismaTakvimi t ON t.Id=s.TakvimId WHERE t.Id=@id AND t.SirketKodu=@company ORDER BY s.Gun,s.Sira",ct,("@id",id));
var exceptions=await Read(tx,"SELECT e.* FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimi t ON t.Id=e.TakvimId WHERE t.Id=@id AND t.SirketKodu=@company ORDER BY e.Tarih",ct,("@id",id));
// All exception slots of the calendar come back in one query and are matched to their exception in
// memory.
var exceptionTimes=await Read(tx,"SELECT s.* FROM dbo.IsletmeCalismaTakvimiIstisnaSaat s JOIN dbo.IsletmeCalismaTakvimiIstisna e ON e.Id=s.IstisnaId JOIN dbo.IsletmeCalismaTakvimi t ON t.Id=e.TakvimId WHERE t.Id=@id AND t.SirketKodu=@company ORDER BY s.Sira",ct,("@id",id));
// Equals compares the boxed IstisnaId and Id values. Exception slots get day 1 because their date
// comes from the exception. The version is the Surum bytes in Base64.
return(new(id,(string)row["Kod"]!,(string)row["Ad"]!,DateOnly.FromDateTime((DateTime)row["GecerlilikBaslangici"]!),row["GecerlilikBitisi"] is DateTime d?DateOnly.FromDateTime(d):null,(bool)row["Aktif"]!,[.. times.Select(s=>Slot(s,Convert.ToInt32(s["Gun"])))],[.. exceptions.Select(e=>new BusinessHoursException(DateOnly.FromDateTime((DateTime)e["Tarih"]!),(bool)e["Kapali"]!,(string?)e["Aciklama"],[.. exceptionTimes.Where(s=>Equals(s["IstisnaId"],e["Id"])).Select(s=>Slot(s,1))]))]),Convert.ToBase64String((byte[])row["Surum"]!));}
/// <summary>
/// A calendar with Id 0 is new and skips the version check. A mismatch means another save has
/// happened since the caller opened it.
/// </summary>
internal async Task<int> Save(BusinessHoursSave input,int user,string userName,CancellationToken ct){BusinessHoursRules.Validate(input.Calendar);var c=input.Calendar;await using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);if(c.Id>0){var old=await Open(c.Id,tx,ct);if(old.Version!=input.Version)throw new CardRuleException("Takvim başka bir kullanıcı tarafından değiştirildi. Yeniden açın.",StatusCodes.Status409Conflict);} 
// UPDLOCK,HOLDLOCK also locks the missing-row range, so a concurrent save cannot claim the same
// code before commit. For a new calendar, Id<>0 excludes no real row.
var taken=await Read(tx,"SELECT Id FROM dbo.IsletmeCalismaTakvimi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code AND Id<>@id",ct,("@code",c.Code),("@id",c.Id));if(taken.Count>0)throw new CardRuleException("Takvim kodu bu şirkette kullanılıyor.",StatusCodes.Status409Conflict);
// One argument array serves both INSERT and UPDATE. The display name gets " · Web App" appended,
// and @now is local server time.
var args=new[]{("@id",(object)c.Id),("@code",c.Code),("@name",c.Name),("@from",c.ValidFrom.ToDateTime(TimeOnly.MinValue)),("@to",c.ValidTo?.ToDateTime(TimeOnly.MinValue)),("@active",c.Active),("@user",user),("@username",userName+" · Web App"),("@now",DateTime.Now)};int id=c.Id;
// Insert stamps the same user and time as both creator and modifier.
if(id==0)id=Convert.ToInt32(await Execute(tx,"INSERT dbo.IsletmeCalismaTakvimi(SirketKodu,Kod,Ad,GecerlilikBaslangici,GecerlilikBitisi,Aktif,EkleyenKullaniciId,EkleyenKullaniciAdi,EklemeZamani,DuzeltenKullaniciId,DuzeltenKullaniciAdi,DuzeltmeZamani) OUTPUT INSERTED.Id VALUES(@company,@code,@name,@from,@to,@active,@user,@username,@now,@user,@username,@now)",ct,args)!);
else{await Execute(tx,"UPDATE dbo.IsletmeCalismaTakvimi SET Kod=@code,Ad=@name,GecerlilikBaslangici=@from,GecerlilikBitisi=@to,Aktif=@active,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdi=@username,DuzeltmeZamani=@now WHERE Id=@id AND SirketKodu=@company",ct,args);await Clear(id,tx,ct);}
// Sira is renumbered 0, 1, 2… across all weekly slots in list order, whatever their day.
int order=0;foreach(var s in c.Slots)await Execute(tx,"INSERT dbo.IsletmeCalismaTakvimiSaat(TakvimId,Gun,Sira,Baslangic,Bitis,ErtesiGun) VALUES(@id,@day,@order,@start,@end,@next)",ct,("@id",id),("@day",s.Day),("@order",order++),("@start",BusinessHoursRules.Time(s.Start)),("@end",BusinessHoursRules.Time(s.End)),("@next",s.NextDay));
// order restarts at 0 for each exception, so its slots are numbered on their own.
foreach(var e in c.Exceptions){var eid=Convert.ToInt32(await Execute(tx,"INSERT dbo.IsletmeCalismaTakvimiIstisna(TakvimId,Tarih,Kapali,Aciklama) OUTPUT INSERTED.Id VALUES(@id,@date,@closed,@description)",ct,("@id",id),("@date",e.Date.ToDateTime(TimeOnly.MinValue)),("@closed",e.Closed),("@description",e.Description))!);order=0;foreach(var s in e.Slots)await Execute(tx,"INSERT dbo.IsletmeCalismaTakvimiIstisnaSaat(IstisnaId,Sira,Baslangic,Bitis,ErtesiGun) VALUES(@id,@order,@start,@end,@next)",ct,("@id",eid),("@order",order++),("@start",BusinessHoursRules.Time(s.Start)),("@end",BusinessHoursRules.Time(s.End)),("@next",s.NextDay));}
// c.Id==0 tells the log the calendar was added. Any exception thrown before CommitAsync leaves the
// transaction uncommitted, and disposal then discards it.
await ErpBusinessLog.Write(conn,tx,commandTimeout,companyCode,user,userName,99,21,id,"İşletme çalışma takvimi",c.Id==0,ct,card:ErpBusinessLog.Card(c.Code,c.Name,null));await tx.CommitAsync(ct);return id;}
/// <summary>
/// Exception slots are deleted first because they are reached through their exception rows. Those
/// rows must still exist when that join runs.
/// </summary>
async Task Clear(int id,SqlTransaction tx,CancellationToken ct)=>await Execute(tx,"DELETE s FROM dbo.IsletmeCalismaTakvimiIstisnaSaat s JOIN dbo.IsletmeCalismaTakvimiIstisna e ON e.Id=s.IstisnaId WHERE e.TakvimId=@id; DELETE FROM dbo.IsletmeCalismaTakvimiIstisna WHERE TakvimId=@id; DELETE FROM dbo.IsletmeCalismaTakvimiSaat WHERE TakvimId=@id",ct,("@id",id));
internal async Task Delete(BusinessHoursDelete input,int user,string name,CancellationToken ct){await using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var old=await Open(input.Id,tx,ct);if(old.Version!=input.Version)throw new CardRuleException("Takvim değişti. Yeniden açın.",StatusCodes.Status409Conflict);await Clear(input.Id,tx,ct);await Execute(tx,"DELETE dbo.IsletmeCalismaTakvimi WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id));await ErpBusinessLog.Write(conn,tx,commandTimeout,companyCode,user,name,99,21,input.Id,"İşletme çalışma takvimi silme",false,ct,true,card:ErpBusinessLog.Card(old.Calendar.Code,old.Calendar.Name,null));await tx.CommitAsync(ct);}
/// <summary>
/// TimeSpan values are formatted as hours and minutes, so 9 h 30 min becomes "09:30".
/// </summary>
internal static BusinessHoursSlot Slot(Dictionary<string,object?> s,int day)=>new(day,((TimeSpan)s["Baslangic"]!).ToString("hh\\:mm"),((TimeSpan)s["Bitis"]!).ToString("hh\\:mm"),(bool)s["ErtesiGun"]!);}
