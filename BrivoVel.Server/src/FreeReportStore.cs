/*
 * Reads and edits free report definitions and report queries in SQL Server, always scoped to the
 * context's company, with a bool flag choosing the query table or the report table. Change opens a
 * serializable transaction and rereads the target and any copy source under update locks through
 * Read. It rejects the change if their version strings differ from the caller's, then builds a
 * column dictionary and writes it through SaveRow. For queries it then replaces the parameter
 * rows, and finally it logs the action and commits.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Change begins a transaction on this connection, so the connection must already be open.
/// </summary>
internal sealed class FreeReportStore(SqlConnection connection, BankContext context, int timeout) {
 readonly SqlConnection connection = connection;readonly BankContext ctx = context;readonly int timeout=timeout;
 /// <summary>
 /// Only these columns are carried over when a record is copied. Id, audit columns and SirketKodu
 /// from the source are dropped.
 /// </summary>
 internal static readonly string[] ReportFields=["SorguId","Aciklama","KlasorAdi","RaporTipi","RaporDizayni","RaporTipiAdi","Adi","Simge","RaporExcelDizayni","RaporDashBoardDizayni","RaporListeDesing","RaporPivotDesing","FilterString","SorguGuidName"];
 internal static readonly string[] QueryFields=["RehberAdi","Sorgu","RehberTuru","Aciklama","GuidName"];
 internal static string Table(bool query)=>query?"SerbestRaporSorgulari":"SerbestRaporlar";internal static string Program(bool query)=>query?"24-4-2":"24-4-1";
 /// <summary>
 /// Runs without a transaction or locks. Queries are ordered by RehberAdi then Id, and reports by
 /// KlasorAdi, Adi, then Id.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> List(bool query,CancellationToken ct)=>SqlRowReader.Read(connection,null,query?"SELECT Id,RehberAdi,Aciklama,Sorgu,Ekleyen,EklemeTarihi,Duzenleyen,DuzenlemeTarihi FROM dbo.SerbestRaporSorgulari WHERE SirketKodu=@company ORDER BY RehberAdi,Id":"SELECT Id,Adi,Aciklama,KlasorAdi,RaporTipi,RaporTipiAdi,SorguId,Simge,Ekleyen,EklemeTarihi,Duzenleyen,DuzenlemeTarihi FROM dbo.SerbestRaporlar WHERE SirketKodu=@company ORDER BY KlasorAdi,Adi,Id",timeout,ct,("@company",ctx.Company));
 internal Task<List<Dictionary<string,object?>>> QueryOptions(CancellationToken ct)=>SqlRowReader.Read(connection,null,"SELECT Id,RehberAdi FROM dbo.SerbestRaporSorgulari WHERE SirketKodu=@company ORDER BY RehberAdi,Id",timeout,ct,("@company",ctx.Company));
 /// <summary>
 /// UPDLOCK,HOLDLOCK keeps the matched row stable until the caller's transaction ends. Zero matches
 /// or several matches both throw CardRuleException with 409.
 /// </summary>
 internal async Task<int> QueryGuid(string guid,SqlTransaction? tx,CancellationToken ct){var rows=await SqlRowReader.Read(connection,tx,"SELECT Id FROM dbo.SerbestRaporSorgulari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND GuidName=@guid",timeout,ct,("@company",ctx.Company),("@guid",guid));if(rows.Count!=1)throw new CardRuleException("Raporun sorgu GUID eşlemesi bulunamadı veya birden fazla. Önce sorguları aktarın.",409);return Convert.ToInt32(rows[0]["Id"]);}
 internal async Task<(Dictionary<string,object?>?Row,List<Dictionary<string,object?>> Parameters,string Version)> Read(bool query,int id,SqlTransaction? tx=null,CancellationToken ct=default){
  // Lock hints are added only inside a transaction, so the version check and the later write see
  // the same row.
  var table=Table(query);var rows=await SqlRowReader.Read(connection,tx,"SELECT * FROM dbo."+table+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",ctx.Company));
  // A missing row and a row of another company both surface as ErpAccessDeniedException.
  var row=rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
  // The parameter lookup has no company filter. It relies on the parent row having passed the
  // company check above.
  var parameters=query?await SqlRowReader.Read(connection,tx,"SELECT * FROM dbo.SerbestRaporSorguParametre"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE SerbestSorguId=@id ORDER BY Id",timeout,ct,("@id",id)):[];
  // The version is taken over a copy of the row plus a "__parameters" entry that joins each
  // parameter row's version with '|'. A parameter edit therefore changes the version too, while
  // the returned row stays unchanged.
  var versioned=new Dictionary<string,object?>(row){["__parameters"]=string.Join('|',parameters.Select(CardRecordValues.Version))};return(row,parameters,CardRecordValues.Version(versioned));
 }
 internal async Task<int> Change(bool query,FreeReportChange input,bool delete,CancellationToken ct){
  // Negative ids are rejected, delete needs Id>0, and Id and CopyFrom cannot both be set. For
  // example, Id=0 with CopyFrom=5 creates a new record from record 5, while Id=3 with CopyFrom=5
  // throws.
  if(input.Id<0||input.CopyFrom<0||((delete&&input.Id==0)||(input.Id>0&&input.CopyFrom>0)))throw new ArgumentException("Kayıt kimliği geçersiz.");DbTransaction btx=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);using var tx=(SqlTransaction)btx;
  Dictionary<string,object?>? previous=null;Dictionary<string,object?>? copy=null;
  // Optimistic concurrency: a stale version from the caller yields 409.
  if(input.Id>0){var old=await Read(query,input.Id,tx,ct);if(old.Version!=input.Version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);previous=old.Row;}
  if(input.CopyFrom>0){var source=await Read(query,input.CopyFrom,tx,ct);if(source.Version!=input.CopyVersion)throw new CardRuleException("Kopyalanacak kayıt değişti. Yeniden açın.",409);copy=source.Row;}
  var id=input.Id;
  // Parameter rows are deleted before their query row.
  if(delete){if(query)await Execute("DELETE dbo.SerbestRaporSorguParametre WHERE SerbestSorguId=@id",id,tx,ct);await Execute("DELETE dbo."+Table(query)+" WHERE Id=@id AND SirketKodu=@company",id,tx,ct);}
  else{
   var draft=input.Draft ?? throw new ArgumentException("Kayıt bilgileri eksik.");var allowed=query?QueryFields:ReportFields;
   // Copied values are only a seed; the draft fields assigned below overwrite them.
   Dictionary<string,object?> values=copy==null?[]:copy.Where(p=>allowed.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
   if(query){
    values["RehberAdi"]=ExcelFunctionRules.Name(draft.Name??"");values["Sorgu"]=draft.Sql;values["Aciklama"]=draft.Description;
    // New query names are checked against dbo.OzelRehber for the same company, and a clash yields
    // 400.
    if(id==0&&(await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id FROM dbo.OzelRehber WITH(UPDLOCK,HOLDLOCK) WHERE RehberAdi=@name AND SirketKodu=@company",timeout,ct,("@name",values["RehberAdi"]),("@company",ctx.Company))).Count>0)throw new CardRuleException("Bu isimli kayıtlı bir rehber var. İsmi değiştirip deneyin.",400);
   }else{
    // Reading the chosen query confirms it exists in this company, and the lock holds it until
    // commit.
    if(draft.QueryId is not > 0)throw new ArgumentException("Rapor verisi seçilmemiş.");await Read(true,draft.QueryId.Value,tx,ct);
    values["SorguId"]=draft.QueryId;values["Adi"]=draft.Name;values["Aciklama"]=draft.Description;values["KlasorAdi"]=draft.Folder;values["RaporTipi"]=draft.Type;
    // Types 0 to 4 map to a name; for example, 2 gives "Pivot Rapor". An out-of-range type is
    // accepted only on update when it equals the stored RaporTipi, and RaporTipiAdi is then left
    // unset.
    string[] types=["Matbu Rapor","Liste Rapor","Pivot Rapor","Dashboard Rapor","Excel Mail Merge"];if(draft.Type is >=0 and <=4)values["RaporTipiAdi"]=types[draft.Type.Value];else if(id==0||!Equals(previous?.GetValueOrDefault("RaporTipi"),draft.Type))throw new ArgumentException("Rapor türü geçersiz.");
    // The limit is counted in string characters.
    if(draft.Icon?.Length>2000000)throw new ArgumentException("Simge 2 MB sınırını aşıyor.");values["Simge"]=draft.Icon;
   }
   // SaveRow returns the inserted Id, so parameters are saved afterwards so that they reference
   // it.
   id=await SaveRow(query,id,values,tx,ct);if(query)await SaveParameters(id,draft.Parameters??[],tx,ct);
  }
  // The log entry is written in the same transaction before commit. Only deletes attach the
  // previous name and description.
  await ErpBusinessLog.Write(connection,tx,timeout,ctx.Company,ctx.UserId,ctx.UserName,24,query?402:401,id,(query?"Serbest rapor sorgusu":"Serbest rapor")+(delete?" silindi":" kaydedildi"),input.Id==0,ct,delete,null,delete?ErpBusinessLog.Card(id,previous?.GetValueOrDefault(query?"RehberAdi":"Adi"),previous?.GetValueOrDefault("Aciklama")):null);await tx.CommitAsync(ct);return id;
 }
 internal async Task<int> SaveRow(bool query,int id,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct){
  // On insert the creator stamp and SirketKodu are set; on update only the editor stamp is set.
  values[id==0?"Ekleyen":"Duzenleyen"]=ctx.UserName+" · Web App";values[id==0?"EklemeTarihi":"DuzenlemeTarihi"]=DateTime.Now;if(id==0)values["SirketKodu"]=ctx.Company;
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table(query),timeout,ct),values,id==0);return await SqlRecordWriter.Write(connection,tx,Table(query),"Id",id,values,timeout,ct);
 }
 internal async Task SaveParameters(int id,ExcelFunctionParameter[] parameters,SqlTransaction tx,CancellationToken ct){
  // All existing parameters are replaced. More than 500 entries or any null entry rejects the
  // whole list.
  if(parameters.Length>500||parameters.Any(p=>p==null))throw new ArgumentException("Parametre listesi geçersiz.");await Execute("DELETE dbo.SerbestRaporSorguParametre WHERE SerbestSorguId=@id",id,tx,ct);
  var schema=await SqlRecordSchema.Read(connection,tx,"SerbestRaporSorguParametre",timeout,ct);
  // Entries with an empty Name are skipped without error.
  foreach(var p in parameters.Where(p=>!string.IsNullOrEmpty(p.Name))){var v=new Dictionary<string,object?>{["SerbestSorguId"]=id,["Name"]=p.Name,["Caption"]=p.Caption,["Type"]=p.Type,["Deger"]=p.Deger,["Zorunlu"]=p.Zorunlu,["SqlIcParametre"]=p.SqlIcParametre,["YardimAciklamasi"]=p.YardimAciklamasi};SqlRecordSchema.Validate(schema,v,true);await SqlRecordWriter.Write(connection,tx,"SerbestRaporSorguParametre","Id",0,v,timeout,ct);}
 }
 async Task Execute(string sql,int id,SqlTransaction tx,CancellationToken ct){using var cmd=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@company",ctx.Company);await cmd.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// Because of the "as" casts, a column holding an unexpected type becomes null instead of
 /// throwing.
 /// </summary>
 internal static ExcelFunctionParameter[] Parameters(IEnumerable<Dictionary<string,object?>> rows)=>rows.Select(p=>new ExcelFunctionParameter(p.GetValueOrDefault("Name") as string,p.GetValueOrDefault("Caption") as string,p.GetValueOrDefault("Type") as string,p.GetValueOrDefault("Deger") as string,p.GetValueOrDefault("Zorunlu") as bool?,p.GetValueOrDefault("SqlIcParametre") as bool?,p.GetValueOrDefault("YardimAciklamasi") as string)).ToArray();
}
internal sealed record FreeReportXmlEntry(bool Query,Dictionary<string,object?> Values,ExcelFunctionParameter[] Parameters,int SourceId);
