/*
 * Reads, saves, deletes and completes production quality-control records in SQL Server. Each
 * public operation runs in its own serializable transaction on the shared connection. Row loads go
 * through Raw, CompanyRow and Material, which lock rows with UPDLOCK/HOLDLOCK and throw
 * ErpAccessDeniedException when the company, department or material scope doesn't match the
 * session. Order and Result also copy display fields from linked rows, and each demands at least
 * one scoped reference. List skips denied rows, while Open, Save, Delete and Complete let the
 * denial propagate. Writes compare a Snapshot-derived Version with the client's version and are
 * recorded through Audit before commit.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Every SQL call gets the same connection and timeout. context supplies the session company, scope
/// token and user, and access supplies the department and authorization limits. When number16 is
/// set, criterion numbers are capped at 16 characters.
/// </summary>
internal sealed class QualityControlStore(
 SqlConnection connection,SectoralDefinitionContext context,
 CustomerAccess access,int timeout,bool number16=false)
{
 /// <summary>
 /// Header, lines and previous results are loaded under lock, and Version is computed from all
 /// three. That version is compared with the client's copy before every write. For criteria,
 /// Previous is always empty.
 /// </summary>
 private sealed record Snapshot(
  Dictionary<string,object> Header,List<Dictionary<string,object>> Lines,
  List<Dictionary<string,object>> Previous)
 {internal string Version=>SectoralDefinitionStore.Version(this);}
 /// <summary>
 /// A missing or null field yields 0, so a missing foreign key reads as "no link".
 /// </summary>
 private static int I(
  IReadOnlyDictionary<string,object> row,string field)=>
  Convert.ToInt32(row.GetValueOrDefault(field)??0);
 private static string S(
  IReadOnlyDictionary<string,object> row,string field)=>
  Convert.ToString(row.GetValueOrDefault(field))??"";
 /// <summary>
 /// Null stays null so that an absent bound reaches QualityControl.Evaluate as absent rather than
 /// zero.
 /// </summary>
 private static decimal? N(
  IReadOnlyDictionary<string,object> row,string field)=>
  row.GetValueOrDefault(field)==null?null:Convert.ToDecimal(
   row[field]);
 private Task<List<Dictionary<string,object>>> Rows(
  SqlTransaction tx,string sql,CancellationToken ct,
  params (string Name,object Value)[] args)=>SqlRowReader.Read(
  connection,tx,sql,timeout,ct,args);
 private Task<int> Write(SqlTransaction tx,string table,int id,
  Dictionary<string,object> values,CancellationToken ct)=>
  WriteCore(tx,table,id,values,ct);
 /// <summary>
 /// Passes id==0 to schema validation, because id 0 means a new row throughout this class (new
 /// lines, copies, inserted results).
 /// </summary>
 private async Task<int> WriteCore(SqlTransaction tx,string table,
  int id,Dictionary<string,object> values,CancellationToken ct)
 {
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(
   connection,tx,table,timeout,ct),values,id==0);
  return await SqlRecordWriter.Write(
   connection,tx,table,"Id",id,values,timeout,ct);
 }
 /// <summary>
 /// A 409 here stops a form opened under another user or company session from writing.
 /// </summary>
 private void Scope(string scope)
 {if(scope!=context.Scope)throw new CardRuleException(
  "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);}
 /// <summary>
 /// An empty department counts as open to everyone. Otherwise the match is case-insensitive, unless
 /// access is unrestricted.
 /// </summary>
 private bool Department(string value)=>access.Unrestricted||
  value==""||access.Departments.Contains(value,
   StringComparer.OrdinalIgnoreCase);
 private async Task<Dictionary<string,object>> Raw(
  string table,string key,int id,SqlTransaction tx,CancellationToken ct)
 {
  // The row stays locked until commit. A missing row raises the same access-denied error as a
  // foreign one, so callers can't tell the two apart. More than one match makes SingleOrDefault
  // throw.
  var rows=await Rows(tx,
   $"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@id",
   ct,("@id",id));return rows.SingleOrDefault()??
   throw new ErpAccessDeniedException();
 }
 private async Task<Dictionary<string,object>> CompanyRow(
  string table,string key,int id,SqlTransaction tx,CancellationToken ct)
 {
  var row=await Raw(table,key,id,tx,ct);
  if(S(row,"SirketKodu")!=context.Company||!Department(S(row,"BolumKodu")))
   throw new ErpAccessDeniedException();return row;
 }
 /// <summary>
 /// A missing row returns null instead of throwing, but a row that exists under another company or
 /// department still denies access.
 /// </summary>
 private async Task<Dictionary<string,object>?> OptionalCompanyRow(
  string table,string key,int id,SqlTransaction tx,CancellationToken ct)
 {
  var row=(await Rows(tx,
   $"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@id",
   ct,("@id",id))).SingleOrDefault();
  if(row!=null&&(S(row,"SirketKodu")!=context.Company||
   !Department(S(row,"BolumKodu"))))throw new ErpAccessDeniedException();
  return row;
 }
 private async Task<Dictionary<string,object>> Material(int id,
  SqlTransaction tx,CancellationToken ct)
 {
  var row=await CompanyRow("Malzemeler","MalzemeId",id,tx,ct);
  // CompanyRow has already checked company and department. This adds the material's authorization
  // code check.
  if(!MaterialCardRules.InScope(access.Unrestricted,access.Codes,
   access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu")))
   throw new ErpAccessDeniedException();return row;
 }
 private async Task<Dictionary<string,object>> ProductionRef(string table,
  string key,int id,SqlTransaction tx,CancellationToken ct)
 {
  var row=await CompanyRow(table,key,id,tx,ct);
  // The production row is accepted only if its linked material, when there is one, is also in
  // scope.
  if(I(row,"MalzemeId")>0)await Material(I(row,"MalzemeId"),tx,ct);
  return row;
 }
 private async Task<List<Dictionary<string,object>>> CriterionLines(
  int id,SqlTransaction tx,CancellationToken ct)
 {
  var rows=await Rows(tx,
   "SELECT * FROM dbo.UretimKaliteKontrolDetaylari WITH(UPDLOCK,HOLDLOCK) "+
   "WHERE KaliteKontrolId=@id ORDER BY Id",ct,("@id",id));
  // Lines with an empty company code are accepted. Lines from another company deny the whole
  // criterion.
  if(rows.Any(r=>S(r,"SirketKodu")!=""&&S(r,"SirketKodu")!=context.Company))
   throw new ErpAccessDeniedException();return rows;
 }
 private async Task<Snapshot> Criterion(int id,SqlTransaction tx,
  CancellationToken ct)
 {
  var header=await CompanyRow(
   "UretimKaliteKontrolKriterleri","Id",id,tx,ct);
  return new(header,await CriterionLines(id,tx,ct),new());
 }
 /// <summary>
 /// The order row itself is read without a company check. Scope comes only from its links: job,
 /// material or criterion. Each link found sets scoped and copies display fields. For example, an
 /// order whose only link is MalzemeId=5, pointing to an in-company material, passes. The same
 /// order with no existing links fails at the end.
 /// </summary>
 private async Task<Dictionary<string,object>> Order(int id,
  SqlTransaction tx,CancellationToken ct)
 {
  var row=await Raw("KaliteKontrolUretimUrunAgaciEmirleri","Id",id,tx,ct);
  bool scoped=false;
  if(I(row,"UAIsemriId")>0&&await OptionalCompanyRow("UrunAgacIsemirleri","Id",
   I(row,"UAIsemriId"),tx,ct) is { } job)
  {
   if(I(job,"MalzemeId")>0)await Material(I(job,"MalzemeId"),tx,ct);
   row["IsEmriNo"]=S(job,"No");row["IsemriAciklama"]=S(job,"Aciklama");scoped=true;
  }
  if(I(row,"MalzemeId")>0 && await OptionalCompanyRow(
   "Malzemeler","MalzemeId",I(row,"MalzemeId"),tx,ct) is { } material)
  {
   // Re-reading through Material adds the authorization-code check that OptionalCompanyRow lacks.
   await Material(I(row,"MalzemeId"),tx,ct);
   row["MalzemeKodu"]=S(material,"Kodu");row["MalzemeAdi"]=S(material,"Adi");
   scoped=true;
  }
  if(I(row,"UretimKaliteKontrolId")>0 && await OptionalCompanyRow(
   "UretimKaliteKontrolKriterleri","Id",I(row,"UretimKaliteKontrolId"),
   tx,ct) is { } found)
  {
   row["KaliteKontrolNo"]=S(found,"No");
   row["KaliteKontrolAciklama"]=S(found,"Aciklama");scoped=true;
  }
  // An operation link doesn't make the order scoped. It must still exist in-company, together with
  // its job and operation, or the order is denied.
  if(I(row,"OperasyonIEmriId")>0)
  {
   var op=await CompanyRow("UrunAgacIsemirleriOperasyonlari","Id",
    I(row,"OperasyonIEmriId"),tx,ct);
   if(I(op,"UrunAgaciIsEmriId")>0)await ProductionRef(
    "UrunAgacIsemirleri","Id",I(op,"UrunAgaciIsEmriId"),tx,ct);
   if(I(op,"OperasyonId")>0)
    row["OperasyonAdi"]=S(await CompanyRow("UretimOperasyonlari","Id",
     I(op,"OperasyonId"),tx,ct),"Adi");
  }
  if(!scoped)throw new ErpAccessDeniedException();return row;
 }
 private async Task<Snapshot> OrderSnapshot(
  int id,SqlTransaction tx,CancellationToken ct)
 {
  var header=await Order(id,tx,ct);
  // Criterion lines come from the criterion the order references. If it references none, the list
  // is empty.
  var lines=I(header,"UretimKaliteKontrolId")>0?
   await CriterionLines(I(header,"UretimKaliteKontrolId"),tx,ct):new();
  var results=await Rows(tx,
   "SELECT * FROM dbo.KaliteKontrolSonucDetaylariUrunAgaciIsemri "+
   "WITH(UPDLOCK,HOLDLOCK) WHERE KaliteKontrolUrunAgaciEmirId=@id ORDER BY Id",
   ct,("@id",id));
  if(results.Any(r=>S(r,"SirketKodu")!=""&&
   S(r,"SirketKodu")!=context.Company))throw new ErpAccessDeniedException();
  return new(header,lines,results);
 }
 /// <summary>
 /// The kind selects the table through QualityControl.Mode. Criterion links are read only for
 /// "results" and automatic-check links only for "auto". Scope comes from a linked criterion,
 /// production, job, serial or lot.
 /// </summary>
 private async Task<Dictionary<string,object>> Result(
  string kind,int id,SqlTransaction tx,CancellationToken ct)
 {
  var mode=QualityControl.Mode(kind);
  var row=await Raw(mode.Table,"Id",id,tx,ct);bool scoped=false;
  if(kind=="results"&&I(row,"KaliteKontrolId")>0 && await
   OptionalCompanyRow("UretimKaliteKontrolKriterleri","Id",
    I(row,"KaliteKontrolId"),tx,ct) is { } criterion)
  {
   row["No"]=S(criterion,"No");row["Aciklama"]=S(criterion,"Aciklama");
   scoped=true;
  }
  // The automatic-check row adds description and group but never marks the result as scoped.
  if(kind=="auto"&&I(row,"AsamaOtoKontrolId")>0)
  {var auto=await Raw(
   "UretimReceteAsamaOtoKontrolDetaylari","Id",
   I(row,"AsamaOtoKontrolId"),tx,ct);
   if(S(auto,"SirketKodu")!=""&&S(auto,"SirketKodu")!=context.Company)
    throw new ErpAccessDeniedException();
   row["Aciklama"]=S(auto,"Aciklama");row["Grup"]=S(auto,"Grup");}
  if(I(row,"UretimId")>0){await ProductionRef("Uretimler","UretimId",
   I(row,"UretimId"),tx,ct);scoped=true;}
  if(I(row,"IsEmriId")>0){await ProductionRef(
   "UretimIsEmirleri","IsEmriId",I(row,"IsEmriId"),tx,ct);scoped=true;}
  // A serial row with neither a material nor a job still supplies SeriLotNo but doesn't scope the
  // result.
  if(I(row,"UretimSeriLotId")>0)
  {var serial=await Raw("UretimSeriLot","Id",
   I(row,"UretimSeriLotId"),tx,ct);
   if(I(serial,"MalzemeId")>0)
    {await Material(I(serial,"MalzemeId"),tx,ct);scoped=true;}
   if(I(serial,"IsEmriId")>0)
    {await ProductionRef("UretimIsEmirleri","IsEmriId",
     I(serial,"IsEmriId"),tx,ct);scoped=true;}
   row["SeriLotNo"]=S(serial,"SeriLotNo");}
  if(kind=="results"&&I(row,"LotId")>0)
  {var lot=await Raw("TBL_DEPO_LOTURUNYERI","ID",
    I(row,"LotId"),tx,ct);
   // The lot's company must equal the session company exactly, so an empty company code is denied
   // here.
   if(S(lot,"FIRMA")!=context.Company)throw new ErpAccessDeniedException();
   if(I(lot,"MalzemeID")>0)await Material(I(lot,"MalzemeID"),tx,ct);
   row["LotNo"]=S(lot,"LOTNO");scoped=true;}
  if(!scoped)throw new ErpAccessDeniedException();return row;
 }
 internal async Task<object> List(string kind,CancellationToken ct)
 {
  var mode=QualityControl.Mode(kind);await using var tx=
   (SqlTransaction)await connection.BeginTransactionAsync(
    System.Data.IsolationLevel.Serializable,ct);
  // Only criteria are filtered by company in SQL. Other kinds load every id and depend on the
  // per-row checks. Orders list newest first.
  var rows=await Rows(tx,$"SELECT Id FROM dbo.[{mode.Table}] {
   (kind=="criteria"?"WHERE SirketKodu=@company":"")} ORDER BY Id {
   (kind=="orders"?"DESC":"ASC")}",ct,("@company",context.Company));
  var items=new List<Dictionary<string,object>>();
  foreach(var item in rows)
  {
   // A row that fails any scope check is silently left out, so the list shows only what Open would
   // also allow.
   try
   {
   Dictionary<string,object> row=kind=="criteria"?
    await CompanyRow(mode.Table,"Id",I(item,"Id"),tx,ct):
    kind=="orders"?await Order(I(item,"Id"),tx,ct):
    await Result(kind,I(item,"Id"),tx,ct);
   // The copy adds a lowercase "id" alias next to "Id".
   var visible=new Dictionary<string,object>(row,StringComparer.Ordinal);
   visible["id"]=visible["Id"];items.Add(visible);
   }
   catch(ErpAccessDeniedException)
   {
   }
  }
  await tx.CommitAsync(ct);return items;
 }
 internal async Task<object> Open(
  string kind,int id,bool copy,CancellationToken ct)
 {
  // Id 0 (a blank form) and copy are valid only for criteria. Every other kind needs an existing
  // positive id.
  if(id<0||(copy&&kind!="criteria")||(id==0&&kind!="criteria"))
   throw new ArgumentException("Kalite kontrol kimliği geçersiz.");
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(
   System.Data.IsolationLevel.Serializable,ct);
  if(kind=="criteria")
  {
   var snapshot=id>0?await Criterion(id,tx,ct):null;
   var header=snapshot==null?new Dictionary<string,object>():
    new(snapshot.Header);var lines=snapshot?.Lines??[];
   // New or copied criteria get a suggested number and the current date, and Id is removed. Copied
   // lines get Id 0 so that Save inserts them as new rows.
   if(snapshot==null||copy)
   {
    header["No"]=QualityControl.SuggestNumber(DateTime.Now);
    header["Tarih"]=DateTime.Now;header.Remove("Id");
    if(copy)lines=lines.Select(r=>
    {var copy=new Dictionary<string,object>(r);copy["Id"]=0;return copy;})
     .ToList();
   }
   var schema=await SqlRecordSchema.Read(
    connection,tx,"UretimKaliteKontrolKriterleri",timeout,ct);
   var no=schema.Single(r=>S(r,"name")=="No");
   // For nvarchar the schema length is halved, treating it as bytes at two per character. For
   // example, nvarchar(20) reports 40 and gives 20. A length of 0 or less turns off trimming
   // below.
   int maximum=I(no,"length");if(S(no,"type")=="nvarchar")maximum/=2;
   int limit=number16?16:maximum;
   if((snapshot==null||copy)&&limit>0&&S(header,"No").Length>limit)
    header["No"]=S(header,"No")[..limit];
   await tx.CommitAsync(ct);
   // A copy returns Id 0 and no Version. The source id and version travel along so that Save can
   // confirm the source is unchanged.
   return new{Scope=context.Scope,Id=copy?0:id,
    Version=copy?null:snapshot?.Version,
    Header=header,Lines=lines,NumberMaximum=limit,SourceId=copy?id:0,
    SourceVersion=copy?snapshot?.Version:null};
  }
  if(kind=="orders")
  {
   var snapshot=await OrderSnapshot(id,tx,ct);await tx.CommitAsync(ct);
   return new{Scope=context.Scope,snapshot.Header,Lines=snapshot.Lines,
    Previous=snapshot.Previous,Version=snapshot.Version};
  }
  var result=await Result(kind,id,tx,ct);
  var detailTable=kind=="auto"?"UretimOtoKontrolSonucDetaylari":
   "UretimKaliteKontrolSonucDetaylari";
  var detailField=kind==
   "auto"?"OtoKontrolSonucId":"KaliteKontrolSonucId";
  // Result details are read by parent id only, without row locks, and only five columns are
  // returned.
  var details=await Rows(tx,
   $"SELECT Aciklama,Deger,Birim,Txt,Uygun FROM dbo.[{detailTable}] "+
   $"WHERE [{detailField}]=@id ORDER BY Id",ct,("@id",id));
  await tx.CommitAsync(ct);
  return new{Scope=context.Scope,Header=result,Details=details};
 }
 private async Task<Snapshot> CheckedCriterion(int id,string version,
  SqlTransaction tx,CancellationToken ct)
 {
  var current=await Criterion(id,tx,ct);
  // A mismatch means another session changed header or lines since the form was opened.
  if(current.Version!=version)throw new CardRuleException(
   "Kalite kriteri değişti. Formu yeniden açın.",409);
  return current;
 }
 internal async Task<object> Save(
  QualityCriterionWrite input,CancellationToken ct)
 {
  Scope(input.Scope);
  // Positive line ids must be unique. Id 0 may repeat because each such line is a new row.
  if(input.Id<0||input.Header==null||input.Lines==null||
   input.Lines.Any(r=>r==null||r.Id<0||r.Values==null)||
   input.Lines.Where(r=>r.Id>0).GroupBy(r=>r.Id)
    .Any(g=>g.Count()>1))throw new ArgumentException(
    "Kriter kayıt isteği geçersiz.");
  var values=ProductionDefinitions.Parse(
   QualityControl.Header,input.Header);
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(
   System.Data.IsolationLevel.Serializable,ct);
  var previous=input.Id>0?await CheckedCriterion(
   input.Id,input.Version,tx,ct):null;
  // A copy is allowed only for a new record, and its source must still match the version it was
  // copied from.
  if(input.CopySourceId>0)
  {
   if(input.Id!=0)throw new ArgumentException("Kopyalama isteği geçersiz.");
   await CheckedCriterion(input.CopySourceId,input.CopySourceVersion,tx,ct);
  }
  if(previous==null)
  {
   values.TryAdd("Tarih",DateTime.Now);
   values.TryAdd("OzelKodu","");values.TryAdd("Aciklama","");
  }
  // If the input omits No, an existing criterion keeps its stored number. A new one ends up empty
  // and is rejected.
  string no=values.TryGetValue("No",out var v)?Convert.ToString(v)??"":
   previous==null?"":S(previous.Header,"No");
  if(string.IsNullOrEmpty(no))throw new CardRuleException(
   "Kalite Kontrol No Boş Olamaz",400);
  // The 16-character cap applies only to a new or changed number, so an existing longer number can
  // still be saved.
  if(number16&&no.Length>16&&(previous==null||S(previous.Header,"No")!=no))
   throw new CardRuleException("No en fazla 16 karakter olabilir.",400);
  // Uniqueness is checked within the session company and locked against concurrent inserts,
  // skipping the record's own id.
  if(previous==null||S(previous.Header,"No")!=no)
   {
   var duplicate=await Rows(tx,
    "SELECT Id FROM dbo.UretimKaliteKontrolKriterleri "+
    "WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id",
    ct,("@company",context.Company),("@no",no),("@id",input.Id));
   if(duplicate.Count>0)throw new CardRuleException(
    "Bu numara başka bir kalite kontrol kriterinde kullanılmış.",409);
  }
  // New records fill the Ekleyen* and EklemeZamani columns, and edits fill Duzelten* and
  // DuzeltmeZamani.
  string who=previous==null?"Ekleyen":"Duzelten";
  values[who+"KullaniciId"]=context.UserId;
  values[who+"KullaniciAdiSoyadi"]=context.UserName+" · Web App";
  values[previous==null?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
  values["SirketKodu"]=context.Company;
  int id=await Write(tx,"UretimKaliteKontrolKriterleri",input.Id,
   values,ct);
  var old=previous?.Lines??[];
  // sequence counts every input line, including skipped blank new lines, so SiraNo may have gaps.
  // For example, lines A, blank, B give 1 and 3.
  var sequence=0;foreach(var line in input.Lines)
  {
   sequence++;
   // A positive line id must belong to this criterion's existing lines.
   if(line.Id>0&&!old.Any(r=>I(r,"Id")==line.Id))
    throw new ErpAccessDeniedException();
   var lineValues=ProductionDefinitions.Parse(
    QualityControl.Lines,line.Values);
   var existing=old.SingleOrDefault(r=>I(r,"Id")==line.Id);
   // New lines get defaults for every line field, and a new line with an empty Aciklama is
   // dropped.
   if(line.Id==0)
   {
    foreach(var field in QualityControl.Lines)
     lineValues.TryAdd(field.Field,field.Type=="decimal"?decimal.Zero:
      field.Type=="integer"?0:"");
    if(S(lineValues,"Aciklama")=="")continue;
   }
   // Turu must be 0–2 only when it's new or changed, so an existing out-of-range type survives
   // untouched.
   if(lineValues.TryGetValue("Turu",out var type)&&
    (existing==null||I(existing,"Turu")!=Convert.ToInt32(type))&&
    (Convert.ToInt32(type)<0||Convert.ToInt32(type)>2))
    throw new CardRuleException(
     "Geçerli bir kriter türü seçin.",400);
   lineValues["KaliteKontrolId"]=id;
   lineValues["SirketKodu"]=context.Company;lineValues["SiraNo"]=sequence;
   await Write(tx,"UretimKaliteKontrolDetaylari",line.Id,
    lineValues,ct);
  }
  // Existing lines missing from the input are deleted. The parent condition limits the delete to
  // this criterion.
  foreach(var removed in old.Where(r=>
   !input.Lines.Any(l=>l.Id==I(r,"Id"))))
   await Rows(tx,
    "DELETE dbo.UretimKaliteKontrolDetaylari WHERE Id=@id AND "+
    "KaliteKontrolId=@parent",ct,("@id",I(removed,"Id")),("@parent",id));
  // The audit uses the header re-read after the writes.
  await Audit(tx,"criteria",id,
   (await Criterion(id,tx,ct)).Header,previous==null?"Ekle":"Düzenle",ct);
  await tx.CommitAsync(ct);return new{Id=id};
 }
 internal async Task<object> Delete(
  string kind,SectoralDefinitionDelete input,CancellationToken ct)
 {
  // Only criteria and orders can be deleted. Result kinds reject the request.
  if(kind is not("criteria" or "orders"))
   throw new ArgumentException("Bu listede silme işlemi bulunmuyor.");
  Scope(input.Scope);await using var tx=
   (SqlTransaction)await connection.BeginTransactionAsync(
    System.Data.IsolationLevel.Serializable,ct);
  var current=kind=="criteria"?
   await CheckedCriterion(input.Id,input.Version,tx,ct):
   await OrderSnapshot(input.Id,tx,ct);
  // For orders this is the only version check. For criteria, CheckedCriterion has already
  // compared.
  if(current.Version!=input.Version)throw new CardRuleException(
   "Kalite kontrol kaydı değişti. Formu yeniden açın.",409);
  // The audit runs before the delete while the header data still exists.
  await Audit(tx,kind,input.Id,current.Header,"Sil",ct);
  // Criterion lines are deleted before their header.
  if(kind=="criteria")await Rows(tx,
   "DELETE dbo.UretimKaliteKontrolDetaylari WHERE KaliteKontrolId=@id",
   ct,("@id",input.Id));
  await Rows(tx,$"DELETE dbo.[{QualityControl.Mode(kind).Table}] WHERE Id=@id",
   ct,("@id",input.Id));
  await tx.CommitAsync(ct);return new{Deleted=true};
 }
 internal async Task<object> Complete(
  int id,ProductionSerialQualityWrite input,CancellationToken ct)
 {
  Scope(input.Scope);await using var tx=
   (SqlTransaction)await connection.BeginTransactionAsync(
    System.Data.IsolationLevel.Serializable,ct);
  var current=await OrderSnapshot(id,tx,ct);
  if(current.Version!=input.Version)throw new CardRuleException(
   "Emir veya kalite kriteri değişti. Formu yeniden açın.",409);
  // There must be exactly one value per criterion line, with distinct ids. For example, three
  // lines with value ids {4,4,7} give two distinct ids and are rejected.
  if(input.Values==null||input.Values.Length!=current.Lines.Count||
   input.Values.Any(v=>v==null)||input.Values.Select(v=>v.Id).Distinct()
    .Count()!=current.Lines.Count)throw new ArgumentException(
    "Kalite kontrol ölçümlerini tamamlayın.");
  var passed=true;foreach(var row in current.Lines)
  {
   // Every line must find its value by id. A count match alone isn't enough.
   var value=input.Values.SingleOrDefault(v=>v.Id==I(row,"Id"))??
    throw new ArgumentException("Kalite kontrol maddesi geçersiz.");
   var ok=QualityControl.Evaluate(I(row,"Turu"),value.Value,N(row,
    "AralikDegerBasi"),N(row,"AralikDegerSonu"),N(row,"KesinDeger"),
    N(row,"KesinDegerSapma"));
   // Pass is the AND of all lines, so an order with no criterion lines passes.
   passed&=ok;
   // Each evaluation is inserted as a new result row. For type 0, Txt takes the approval or
   // rejection text depending on the outcome.
   await Write(tx,"KaliteKontrolSonucDetaylariUrunAgaciIsemri",0,
    new Dictionary<string,object>{["SirketKodu"]=context.Company,
     ["KaliteKontrolId"]=I(current.Header,"UretimKaliteKontrolId"),
     ["KaliteKontrolDetayId"]=I(row,"Id"),["Aciklama"]=S(row,"Aciklama"),
     ["Turu"]=I(row,"Turu"),["Deger"]=value.Value,["Uygun"]=ok,
     ["Txt"]=I(row,"Turu")==0?S(row,ok?"OnayTxt":"RedTxt"):"",
     ["Birim"]=S(row,"Birim"),["KullaniciAdiSoyadi"]=context.UserName+" · Web App",
     ["KaliteKontrolUrunAgaciEmirId"]=id},ct);
  }
  // The order is marked done and its overall outcome, user and time are stored.
  await Write(tx,"KaliteKontrolUretimUrunAgaciEmirleri",id,
   new Dictionary<string,object>{["Yapildi"]=true,["KaliteKontrolGecti"]=passed,
    ["KaliteKontrolEdenKullanici"]=context.UserName+" · Web App",
    ["KaliteKontrolZamani"]=DateTime.Now},ct);
  await Audit(tx,"orders",id,current.Header,"Kalite Kontrol Tamamla",ct);
  await tx.CommitAsync(ct);return new{Passed=passed};
 }
 /// <summary>
 /// Criteria are logged as a card with No and Aciklama. Orders are logged with the display fields
 /// Order copied into the header. The insert and delete flags come from the action names "Ekle" and
 /// "Sil".
 /// </summary>
 private Task Audit(SqlTransaction tx,string kind,int id,
  IReadOnlyDictionary<string,object> r,string action,CancellationToken ct)=>
  ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,
  context.UserName,ErpBusinessLogCategory.Stok,
  kind=="criteria"?
  ErpBusinessLogMenu.UretimKaliteKontrolKriter:
  ErpBusinessLogMenu.UretimKaliteKontrol,id,
  QualityControl.Mode(kind).Title+" · "+action,action=="Ekle",ct,action=="Sil",null,kind=="criteria"?
  ErpBusinessLog.Card(r.GetValueOrDefault("No"),null,r.GetValueOrDefault(
   "Aciklama")):ErpBusinessLog.Fields(("Emir",id),("İş Emri",S(r,
   "IsEmriNo")),("Malzeme Kodu",S(r,"MalzemeKodu")),("Malzeme Adı",
   S(r,"MalzemeAdi")),("Kriter",S(r,"KaliteKontrolNo")),("Açıklama",
   S(r,"IsemriAciklama"))));
}
