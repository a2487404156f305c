/*
 * Runs the invoice editor's dispatch-note commands: editing an invoiced note's header, cancelling,
 * restoring and deleting one note, and billing several notes in a batch. DispatchAction does all
 * its reads, guards and writes in one serializable transaction. It checks rights before and after
 * the changes, then commits, or rolls back for a rehearsal. DispatchBatchDraft reads the chosen
 * notes, groups those whose grouping fields match, and builds one billing draft per group plus a
 * user:company token. SaveDispatchBatch saves the returned drafts one by one, so a rule, access or
 * SQL failure in one draft is reported for that item while the rest still run.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
 /// <summary>
 /// Handles one command on one note: the record is loaded, guarded, changed and logged in a single
 /// transaction, so any exception before the final commit leaves the database untouched.
 /// </summary>
 internal async Task<object> DispatchAction(string kind,int id,string action,DispatchCommandInput input,CancellationToken ct,bool rollbackOnly=false)
 {
  // Rejects a non-positive id, an action other than the four handled ones, or a reason over 1000
  // characters before any database work; a null reason passes.
  if(id<=0||action is not("cancel"or"restore"or"delete"or"header")||input.Reason?.Length>1000)throw new ArgumentException("İrsaliye işlemi geçersiz.");
  // Delete needs the remove right and the other three actions need edit; the returned access is
  // used to load the record.
  DispatchSourceRules.Verify();var access=await DispatchAuthorize(kind,action=="delete"?"remove":"edit",ct);
  if(Demo)throw new CardRuleException("Örnek ortamda irsaliye işlemi yapılmaz.");
  // The caller must echo back the "userId:companyId" scope, the same form DispatchBatchDraft
  // returns as its token, so a request prepared under another user or company is refused.
  if(!input.Confirmed||input.Scope!=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}")throw new CardRuleException("İşlem onayı veya kullanıcı/şirket kapsamı geçersiz.");
  // Serializable isolation keeps the rows read by the checks below locked until commit or
  // rollback, so guards and writes see one consistent state.
  using var conn=menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);using var transaction=(SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var(h,lines)=await DispatchRecord(conn,transaction,kind,id,access,ct);
  // The version computed from the freshly read header and lines must equal the one the client
  // loaded, otherwise the note changed since it was opened; the stored date must also fall in an
  // open period.
  if(Version(h,lines)!=input.Version)throw new CardRuleException("İrsaliye başka bir işlemde değişti. Yeniden açın.");await DispatchPeriod(conn,transaction,(DateTime)h["Tarih"],ct);
  if(action=="header")
  {
   if(kind is not("sales"or"credit")||N(h,"FaturaId")<=0)throw new CardRuleException("Bu komut yalnız faturalanmış satış irsaliyesi başlığı içindir.");
   // HOLDLOCK keeps the linked invoice row from changing until the transaction ends; the type
   // passed is the invoice type mapped from the note's Turu.
   var bills=await Rows(conn,transaction,"SELECT BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Turu=@type",ct,("@id",(int)N(h,"FaturaId")),("@company",menu.SirketNo),("@type",DispatchDocumentTypes.InvoiceType((int)N(h,"Turu"))));
   if(bills.Count!=1)throw new CardRuleException("Bağlı fatura bu şirkette bulunamadı veya türü uyuşmuyor.");if(Present(h.GetValueOrDefault("GibeGonderildi")))throw new CardRuleException("GİB'e gönderilmiş irsaliye başlığı değiştirilemez.");
   // Omitted fields keep their stored values; a number of " A12 " is saved as "A12", and an
   // all-space number trims to empty and is refused.
   var date=input.Date??(DateTime)h["Tarih"];var number=(input.Number??S(h,"No")).Trim();if(date.Year<1900||number.Length is<1or>50||input.DocumentNumber?.Length>100||input.Description?.Length>2000)throw new ArgumentException("Başlık alanları geçersiz.");
   // The new date is checked too, so moving a note into a closed period fails even when its old
   // date was open.
   await DispatchPeriod(conn,transaction,date,ct);
   // UPDLOCK with HOLDLOCK also locks the range where no match exists, so a concurrent save cannot
   // take the same number before this transaction ends; the note's own row is excluded.
   var duplicates=await Rows(conn,transaction,"SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Id<>@id",ct,("@company",menu.SirketNo),("@type",(int)N(h,"Turu")),("@no",number),("@id",id));
   if(duplicates.Count>0)throw new CardRuleException("İrsaliye numarası kullanılıyor.");
   // Only electronic notes get the number check; a non-null warning is logged after the header is
   // written.
   var warning=Present(h.GetValueOrDefault("Eirsaliye"))?await CheckDispatchNumber(conn,transaction,number,date,id,input.ElectronicDispatchNumberApproval,ct,true):null;
   var values=new Dictionary<string,object?>{["Tarih"]=date,["No"]=number,["BelgeNo"]=input.DocumentNumber??S(h,"BelgeNo"),["Aciklama"]=input.Description??S(h,"Aciklama"),["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["DuzeltmeZamani"]=DateTime.Now};
   // Transport snapshot values are copied last, so any key they share with the fields above
   // replaces it.
   if(input.Transport is not null)foreach(var p in await TransportSnapshot(conn,transaction,input.Transport,ct))values[p.Key]=p.Value;
   await Write(conn,transaction,"MalzemeFisleri","Id",id,values,ct);
   if(warning is not null)await LogDispatchNumber(conn,transaction,id,warning,ct);
  }else
  {
   var issues=await ConsignmentDispatchUndoIssues(conn,transaction,h,lines,action,access,ct);if(issues.Count>0)throw new CardRuleException(string.Join(" · ",issues));
   // Lot links are allowed here because the lot graph is read next and, on delete, removed below.
   await ValidateLineRemovalLinks(conn,transaction,lines.Select(l=>(int)N(l,"ID")).ToArray(),ct,allowLots:true);
   await new LotDocumentGraphStore(conn,transaction,menu.SirketNo,settings.CommandTimeoutSeconds).Read(lines,ct);
   if(action=="delete")
   {
    // Rights are checked again for the kind derived from the stored Turu, so the note must also be
    // removable under its actual kind.
    var currentKind=await DispatchKind((int)N(h,"Turu"),ct);await DispatchAuthorize(currentKind,"remove",ct);
    // Any other table pointing at this note through one of these columns blocks deletion; the
    // note's own rows in BelgeDetaylari are excepted because they are deleted below.
    await SqlRecordReferenceGuard.DemandNone(conn,transaction,settings.CommandTimeoutSeconds,"MalzemeFisleri","Id",id,["IrsaliyeId","MalzemeFisId","MalzemeFisiId"],(schema,table,column)=>schema=="dbo"&&table=="BelgeDetaylari"&&column is"BelgeId"or"IrsaliyeId",ct);
    // Each line is checked the same way, excepting its own lot graph rows and serial rows, which
    // this branch removes.
    foreach(var line in lines)await SqlRecordReferenceGuard.DemandNone(conn,transaction,settings.CommandTimeoutSeconds,"BelgeDetaylari","ID",(int)N(line,"ID"),["BelgeDetayId","FaturaDetayId","EmanetSevkId"],(schema,table,field)=>LotDocumentGraphStore.OwnReference(schema,table,field)||schema=="dbo"&&table=="BelgeDetaySeriler"&&field=="BelgeDetayId",ct);
    // The first query reads the attachment table only when it exists and otherwise returns no
    // rows; the second looks for account movements tied to this note. Any row found stops the
    // delete.
    foreach(var sql in new[]{"IF OBJECT_ID(N'dbo.MalzemeFisiDokuman',N'U') IS NOT NULL SELECT TOP(1) FisId used FROM dbo.MalzemeFisiDokuman WITH(HOLDLOCK) WHERE FisId=@id ELSE SELECT 1 used WHERE 1=0","SELECT TOP(1) ID used FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=3 AND HareketBelgeId=@id AND Turu=@type"})
if((await Rows(conn,transaction,sql,ct,("@id",id),("@company",menu.SirketNo),("@type",(int)N(h,"Turu")+30))).Count>0)throw new CardRuleException("İrsaliyenin belge/doküman veya cari ödeme ilişkisi var; bu bağlı kayıt silme akışı henüz desteklenmiyor.");
    // Only an active note (Durumu 0) gets this stock decrease, and only for lines whose
    // GirisCikisKodu is above 0; the cancel branch sets that code to 0.
    if(N(h,"Durumu")==0 && lines.Any(l=>N(l,"GirisCikisKodu")>0))await DispatchStockDecrease(conn,transaction,h,lines.Where(l=>N(l,"GirisCikisKodu")>0).ToList(),input.StockWarningConfirmed,ct);
    // Serials, then lot graph rows, are removed before the detail rows they belong to.
    var detailSerialStore=new DocumentSerialStore(conn,transaction,settings.CommandTimeoutSeconds,menu.SirketNo);foreach(var detail in lines)await detailSerialStore.Remove(detail,[],ct);
    await new LotDocumentGraphStore(conn,transaction,menu.SirketNo,settings.CommandTimeoutSeconds).Delete(lines,ct,preserveCards:false);
    // Each delete returns -1 if the row still exists, else the count removed; anything but 1 means
    // the line was gone, belongs to another company or stayed, and the transaction is abandoned.
    foreach(var detail in lines)
    using(var cmd=Command(conn,transaction,"DECLARE @removed TABLE(ID int);DELETE dbo.BelgeDetaylari OUTPUT deleted.ID INTO @removed WHERE ID=@id AND SirketKodu=@company;SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.BelgeDetaylari WHERE ID=@id) THEN -1 ELSE (SELECT COUNT(*) FROM @removed) END"))
    {cmd.Parameters.AddWithValue("@id",(int)N(detail,"ID"));cmd.Parameters.AddWithValue("@company",menu.SirketNo);if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct))!=1)throw new CardRuleException("İrsaliye kalemi değişmiş.");}
    // The header is deleted last, with the same -1/count check.
    using var remove=Command(conn,transaction,"DECLARE @removed TABLE(ID int);DELETE dbo.MalzemeFisleri OUTPUT deleted.Id INTO @removed WHERE Id=@id AND SirketKodu=@company;SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.MalzemeFisleri WHERE Id=@id) THEN -1 ELSE (SELECT COUNT(*) FROM @removed) END");remove.Parameters.AddWithValue("@id",id);remove.Parameters.AddWithValue("@company",menu.SirketNo);if(Convert.ToInt32(await remove.ExecuteScalarAsync(ct))!=1)throw new CardRuleException("İrsaliye değişmiş.");
   }
   else
   {
    // Cancel needs Durumu 0 and restore needs 1, so repeating either command fails instead of
    // applying twice.
    var restore=action=="restore";if(N(h,"Durumu")!=(restore?1:0))throw new CardRuleException(restore?"Yalnız iptal edilmiş irsaliye geri alınabilir.":"İrsaliye zaten iptal edilmiş.");if(Present(h.GetValueOrDefault("FaturalanmayacakSevkAmacli")))throw new CardRuleException("Sevk amaçlı irsaliyenin iptal akışı henüz desteklenmiyor.");
    // Cancel must be able to release each line's serials; restore skips this check.
    if(!restore){var detailSerialStore=new DocumentSerialStore(conn,transaction,settings.CommandTimeoutSeconds,menu.SirketNo);foreach(var detail in lines)await detailSerialStore.ValidateRemoval(detail,ct);}
    // Stock falls when restoring a note with direction below 0 or cancelling one with direction
    // above 0; e.g. cancelling a note with direction 1 calls the decrease, while the other two
    // cases skip it.
    var dir=DispatchCalculations.Direction((int)N(h,"Turu"));if(restore&&dir<0||!restore&&dir>0)await DispatchStockDecrease(conn,transaction,h,lines,input.StockWarningConfirmed,ct);
    if(restore&&dir<0)
    {
     // The customer row, locked with HOLDLOCK, must match exactly once or Single throws; an Aktif
     // value of false stops the restore, while a missing or non-boolean value passes.
     var customers=await Rows(conn,transaction,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(h,"CariId")),("@company",menu.SirketNo));var customerAccess=customers.Single();if(customerAccess.GetValueOrDefault("Aktif") is bool active && !active)throw new CardRuleException("Pasif cariyle irsaliye geri alınamaz.");
     // A minimal sales input carrying the note's number, date, customer, department, warehouse and
     // currency is built to run the risk check against the note's grand total.
     var restoreInput=new InvoiceEditInput("sales",0,"",8,S(h,"No"),(DateTime)h["Tarih"],(int)N(h,"CariId"),S(h,"BolumKodu"),(int)N(h,"AmbarId"),0,DateTime.Today,"","","","","",0,false,[],null,"manual",0,false,false,false,null,false,null,false,false,null,null,null,null,null,null,CurrencyOf(h),null,true,null,null,null,null,null);
     await ValidateCustomerRisk(conn,transaction,restoreInput,N(h,"GenelToplam"),customerAccess,null,ct);
    }
    // Cancel sets Durumu to 1 and restore sets it to 0, stamping the editing user and time.
    var update=new Dictionary<string,object?>{["Durumu"]=!restore?1:0,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["DuzeltmeZamani"]=DateTime.Now};
    await Write(conn,transaction,"MalzemeFisleri","Id",id,update,ct);
    // Lines and their serial rows get the note's direction back on restore and 0 on cancel.
    foreach(var line in lines)await Write(conn,transaction,"BelgeDetaylari","ID",(int)N(line,"ID"),new Dictionary<string,object?>{["GirisCikisKodu"]=restore?dir:0,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+ " · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);
    foreach(var line in lines){using var cmd=Command(conn,transaction,"UPDATE dbo.BelgeDetaySeriler SET GirisCikisKodu=@direction WHERE BelgeDetayId=@detail AND SirketKodu=@company");cmd.Parameters.AddWithValue("@direction",restore?dir:0);cmd.Parameters.AddWithValue("@detail",(int)N(line,"ID"));cmd.Parameters.AddWithValue("@company",menu.SirketNo);await cmd.ExecuteNonQueryAsync(ct);}
   }
  }
  // The log text names the action; cancel appends the given reason.
  await DispatchLog(conn,transaction,id,action=="delete"?"sildi":action=="cancel"?"iptal etti · "+input.Reason:action=="restore"?"iptalden geri aldı":"faturalanmış başlığı değiştirdi",h,lines,ct);
  // Rights are read again after all writes, and the header and every line must still fall within
  // them; throwing here leaves the transaction uncommitted.
  var finalAccess=await DispatchAuthorize(kind,action=="delete"?"remove":"edit",ct);
  if(!RecordInScope(finalAccess,h) || lines.Any(l=>!RecordInScope(finalAccess,l)))throw new ErpAccessDeniedException();
  DispatchSourceRules.Verify();
  // With rollbackOnly every check and write runs but nothing is kept, and the result marks it as a
  // rehearsal.
  if(rollbackOnly)await transaction.RollbackAsync(ct);else await transaction.CommitAsync(ct);return new{id,action,number=S(h,"No"),rehearsal=rollbackOnly};
 }
 /// <summary>
 /// Headers with equal values in every grouping field get the same JSON array key and so land in
 /// one draft.
 /// </summary>
 static string DispatchGroupKey(Dictionary<string,object?> header)=>JsonSerializer.Serialize(DispatchGroupingFields.Select(f=>RecordAuditHtml.Value(header.GetValueOrDefault(f))));
 internal async Task<object> DispatchBatchDraft(string kind,int[] ids,CancellationToken ct)
 {
  // Duplicates are refused: [5,5] has two entries but one distinct id.
  if(ids is null||ids.Length is<1or>100||ids.Distinct().Count()!=ids.Length)throw new ArgumentException("1–100 farklı irsaliye seçin.");var access=await DispatchAuthorize(kind,"edit",ct);if(Demo)throw new CardRuleException("Örnek ortamda irsaliye faturalanmaz.");
  // Headers are read without a transaction in ascending id order, so each group's ids come out
  // sorted.
  using var conn=menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);var headers=new List<Dictionary<string,object?>>();foreach(var id in ids.Order()){var(h,_)=await DispatchRecord(conn,null,kind,id,access,ct);headers.Add(h);}
  var drafts=new List<object>();foreach(var group in headers.GroupBy(DispatchGroupKey))drafts.Add(await DispatchBillingDraft(kind,group.Select(h=>(int)N(h,"Id")).ToArray(),ct,true));
  // The token has the user:company form that DispatchAction checks as its scope.
  return new{drafts,token=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}"};
 }
    /// <summary>
    /// Saves the invoice drafts DispatchBatchDraft prepared, each in its own save as
    /// SaveIncomingBatch does: the listed exception types become a failed item and the loop goes
    /// on; any other exception ends the batch.
    /// </summary>
    internal async Task<object> SaveDispatchBatch(DispatchBatchInput input, CancellationToken ct)
    {
        // Every draft must be new (Id 0) and carry its dispatch billing data.
        if (input?.Invoices is null || input.Invoices.Length is < 1 or > 100 || input.Invoices.Any(i => i is null || i.Id != 0 || i.DispatchBilling is null)) throw new ArgumentException("1–100 yeni irsaliye faturası taslağı gönderin.");
        if (!input.Confirmed) throw new ArgumentException("Toplu irsaliye faturalama için onay gereklidir.");
        var items = new List<object>();
        for (var index = 0; index < input.Invoices.Length; index++)
        {
            // Cancellation is checked between drafts, so drafts already saved stay saved.
            ct.ThrowIfCancellationRequested();
            try { items.Add(new { Index = index, Saved = true, Document = await Save(input.Invoices[index], ct) }); }
            catch (Exception error) when (error is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            { items.Add(new { Index = index, Saved = false, Error = error is ErpAccessDeniedException ? "Kayıt yetkisi yok." : error is SqlException ? "SQL kayıt hatası; bu faturanın işlemi geri alındı." : error.Message }); }
        }
        return new { Items = items };
    }
}
