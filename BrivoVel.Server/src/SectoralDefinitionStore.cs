/*
 * Lists, saves and deletes rows of the definition table chosen by a SectoralDefinitionMode, over a
 * shared SqlConnection, filtering by the caller's company when the mode is company-scoped. List
 * hands out each row with a version hash, and Save and Delete demand that hash back to detect
 * concurrent edits. Save and Delete each run in a serializable transaction, lock the rows they
 * read with UPDLOCK/HOLDLOCK, apply the checks for the mode kind, write an audit entry and commit
 * only at the end. The transaction is disposed in finally, so a throw anywhere leaves nothing
 * committed.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;
internal sealed class SectoralDefinitionStore
{
 private SqlConnection connection;private SectoralDefinitionContext context;private int timeout;
 public SectoralDefinitionStore(SqlConnection connection, SectoralDefinitionContext context, int timeout)
 {this.connection=connection;this.context=context;this.timeout=timeout;}
 /// <summary>
 /// The hash covers every column of the row as serialized with ErpDecimalJson.Report, so a change
 /// to any column yields a new version string.
 /// </summary>
 internal static string Version(object row)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row, ErpDecimalJson.Report)));
 private Task<List<Dictionary<string,object>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string Name,object Value)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
 private static string Text(IReadOnlyDictionary<string,object> row,string key)=>Convert.ToString(row.GetValueOrDefault(key),System.Globalization.CultureInfo.InvariantCulture)??"";
 private static string Scope(SectoralDefinitionMode mode)=>mode.CompanyScoped?" AND SirketKodu=@company":"";
 private async Task<Dictionary<string,object>> Raw(SectoralDefinitionMode mode,int id,SqlTransaction tx,CancellationToken ct)
 {
  // A row that does not exist, or that belongs to another company, throws access denied rather
  // than reporting it as not found.
  var row=(await Rows(tx,$"SELECT * FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id{Scope(mode)}",ct,("@id",id),("@company",context.Company))).SingleOrDefault();
  return row ?? throw new ErpAccessDeniedException();
 }
 internal async Task<List<Dictionary<string,object>>> List(SectoralDefinitionMode mode,CancellationToken ct)
 {
  var rows=await Rows(null,$"SELECT * FROM dbo.[{mode.Table}] WHERE 1=1{Scope(mode)} ORDER BY Id",ct,("@company",context.Company));
  // Lowercase keys are added next to the raw columns: dental-treatments uses Id as its code and
  // Name as its name, and other kinds use Kodu and Adi.
  return rows.Select(raw=>new Dictionary<string,object>(raw){["id"]=raw["Id"],["version"]=Version(raw),["code"]=mode.Kind=="dental-treatments"?raw["Id"]:raw.GetValueOrDefault("Kodu")!,["name"]=raw.GetValueOrDefault(mode.Kind=="dental-treatments"?"Name":"Adi")!}).ToList();
 }
 internal async Task<int[]> Save(SectoralDefinitionMode mode,SectoralDefinitionBatch input,CancellationToken ct)
 {
  if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();
  // Id 0 marks a new row, so several zero ids may appear in one batch. A positive id may appear
  // only once, and a batch must hold 1 to 1000 items.
  if(input.Items is null||input.Items.Length is<1 or>1000||input.Items.Any(i=>i is null||i.Id<0||i.Values is null)||input.Items.Where(i=>i.Id>0).GroupBy(i=>i.Id).Any(g=>g.Count()>1))throw new ArgumentException("Tanım kayıt listesi geçersiz.");
  // Values are parsed before the transaction opens, so a malformed item fails without taking any
  // locks.
  var parsed=input.Items.Select(i=>(Dictionary<string,object>)SectoralDefinitions.Parse(mode,i.Values)).ToArray();
  var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  try
  {
   var schema=await SqlRecordSchema.Read(connection,tx,mode.Table,timeout,ct);var ids=new List<int>();
   if(mode.Kind=="slaughter-parameters"){
    if(input.Items.Length!=1)throw new ArgumentException("Parametre kaydı tek satır olmalıdır.");
    // The company has at most one parameter row. The item id must equal the lowest existing Id, or
    // 0 when none exists. For example, existing Id 7 with item Id 0 gives a 409.
    var existing=(await Rows(tx,"SELECT TOP(1) Id FROM dbo.MezbaaGenelParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",ct,("@company",context.Company))).SingleOrDefault();
    if(Convert.ToInt32(existing?.GetValueOrDefault("Id")??0)!=input.Items[0].Id)throw new CardRuleException("Şirket parametreleri değişmiş. Ekranı yeniden açın.",409);
   }
   for(var index=0;index<input.Items.Length;index++)
   {
    var item=input.Items[index];Dictionary<string,object> values=parsed[index];Dictionary<string,object>? previous=item.Id>0?await Raw(mode,item.Id,tx,ct):null;
    if(previous!=null&&Version(previous)!=item.Version)throw new CardRuleException("Tanım başka bir işlemde değişmiş. Listeyi yenileyin.",409);
    // Merged is the locked previous row overlaid with the parsed values and drives the uniqueness
    // checks and the audit. Only the parsed values are written.
    var merged=previous is null?new Dictionary<string,object>():new Dictionary<string,object>(previous);
    foreach(var pair in values)merged[pair.Key]=pair.Value;
    if(mode.Kind=="slaughter-species"&&(previous is null||Text(previous,"Kodu")!=Text(merged,"Kodu")))await Unique(mode,tx,"Kodu",Text(merged,"Kodu"),item.Id,ct);
    // A new dental treatment gets no name uniqueness check here. An update is checked only when
    // its name changes.
    if(mode.Kind=="dental-treatments"&&previous!=null&&Text(previous,"Name")!=Text(merged,"Name"))await Unique(mode,tx,"Name",Text(merged,"Name"),item.Id,ct);
    if(mode.Kind=="construction-types")
    {
     if(previous is null)
     {
      // A new construction type is checked only against material group codes in the same company,
      // not against its own table.
      var usage=await Rows(tx,"SELECT TOP(1) Id FROM dbo.MalzemeGruplari WITH(UPDLOCK,HOLDLOCK) WHERE GrupKodu=@code AND SirketKodu=@company",ct,("@code",Text(merged,"Kodu")),("@company",context.Company));
      if(usage.Count>0)throw new CardRuleException("Bu kod malzeme gruplarında kayıtlı. Kodunu değiştirin.",409);
     }
     else if(Text(previous,"Kodu")!=Text(merged,"Kodu"))await Unique(mode,tx,"Kodu",Text(merged,"Kodu"),item.Id,ct);
    }
    // For inserts, each editable field the input lacks gets a default: 0, false or an empty
    // string. TryAdd keeps any parsed value, and decimal fields of slaughter parameters get no
    // default.
    if(previous is null)
    {foreach(var field in mode.Fields.Where(f=>!f.ReadOnly))
     if(!(mode.Kind=="slaughter-parameters"&&field.Type=="decimal"))values.TryAdd(field.Field switch{"code"=>"Kodu","name"=>mode.Kind=="dental-treatments"?"Name":"Adi",_=>field.Field},field.Type switch{"decimal"=>decimal.Zero,"number"=>0,"checkbox"=>false,_=>""});
     if(mode.CompanyScoped)values["SirketKodu"]=context.Company;}
    // An item with no values is neither written nor audited, but its id is still returned so the
    // result stays aligned with the input.
    if(values.Count==0){ids.Add(item.Id);continue;}
    SqlRecordSchema.Validate(schema,values,previous is null);
    // The id returned by the writer is what gets audited and returned.
    var id=await SqlRecordWriter.Write(connection,tx,mode.Table,"Id",item.Id,values,timeout,ct);
    await Audit(mode,tx,id,merged,previous is null?"Ekle":"Düzenle",ct);ids.Add(id);
   }
   // The ids come back in the same order as the input items.
   await tx.CommitAsync(ct);return ids.ToArray();
  }
  finally{tx.Dispose();}
 }
 private async Task Unique(SectoralDefinitionMode mode,SqlTransaction tx,string field,string value,int id,CancellationToken ct)
 {
  // Id<>@id excludes the row being edited, while a new row passes 0 and so is compared against
  // every row.
  if((await Rows(tx,$"SELECT TOP(1) Id FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{field}]=@value AND Id<>@id{Scope(mode)}",ct,("@value",value),("@id",id),("@company",context.Company))).Count>0)throw new CardRuleException("Bu kod/ad zaten kayıtlı. Değerini değiştirin.",409);
 }
 internal async Task<object> Delete(SectoralDefinitionMode mode,SectoralDefinitionDelete input,CancellationToken ct)
 {
  if(mode.Kind=="slaughter-parameters")throw new ArgumentException("Parametre silme komutu bulunmuyor.");
  if(input.Scope!=context.Scope||input.Id<=0)throw new ErpAccessDeniedException();
  var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  try
  {
   // The row is locked before its version is compared, so it cannot change between the check and
   // the delete.
   var row=await Raw(mode,input.Id,tx,ct);if(Version(row)!=input.Version)throw new CardRuleException("Tanım değişmiş. Listeyi yenileyin.",409);
   // A species still referenced by any animal record is refused.
   if(mode.Kind=="slaughter-species"&&(await Rows(tx,"SELECT TOP(1) Id FROM dbo.MezbaaHayvanlar WITH(UPDLOCK,HOLDLOCK) WHERE TurId=@id",ct,("@id",input.Id))).Count>0)throw new CardRuleException("Hayvan kayıtlarında kullanılan tür silinemez.",409);
   // The audit records the row as it was before deletion. If the delete then fails, the
   // uncommitted audit goes with the transaction.
   await Audit(mode,tx,input.Id,row,"Sil",ct);
   using var q=new SqlCommand($"DELETE dbo.[{mode.Table}] WHERE Id=@id{Scope(mode)}",connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@company",context.Company);
   // Exactly one row must be removed, otherwise the whole operation fails with a 409.
   if(await q.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Tanım silinemedi.",409);
   await tx.CommitAsync(ct);return new{Deleted=true};
  }
  finally{tx.Dispose();}
 }
 /// <summary>
 /// The action text doubles as the insert flag ("Ekle") and the delete flag ("Sil"). The card shows
 /// the mode title for parameters, and otherwise the code and name columns, or the Id and Name for
 /// dental treatments.
 /// </summary>
 private Task Audit(SectoralDefinitionMode mode,SqlTransaction tx,int id,IReadOnlyDictionary<string,object> row,string action,CancellationToken ct)=>
  ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,17,mode.Kind=="dental-treatments"?4:mode.Kind=="slaughter-species"?2:5,id,$"{mode.Title} · {action}",action=="Ekle",ct,action=="Sil",null,
   mode.Kind=="slaughter-parameters"?mode.Title:ErpBusinessLog.Card(mode.Kind=="dental-treatments"?(object)id:Text(row,"Kodu"),Text(row,mode.Kind=="dental-treatments"?"Name":"Adi")));
}
