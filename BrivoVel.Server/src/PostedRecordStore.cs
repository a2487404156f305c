/*
 * Reads a posted source record and everything linked to it inside one serializable transaction. It
 * checks company, visibility, period and state rules on every row, then collects the accounting
 * postings tied to the record. The result is either a preview with a content hash or, when a
 * confirmed command carries the same hash, removal of those postings and reset of the posting
 * flags. Execute drives the flow and calls Source to lock and gather the header, detail lines,
 * linked invoices and referenced cards. All reads share one connection, transaction and timeout
 * through Read.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

using Microsoft.Data.SqlClient;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The connection must already be open, since Execute begins a transaction on it. verifySource is
/// optional; Execute calls it before opening the transaction and again just before each commit.
/// </summary>
internal sealed class PostedRecordStore(SqlConnection connection,PostedRecordContext context, int timeout,Action? verifySource = null){
 private readonly SqlConnection _connection = connection;private readonly PostedRecordContext _context=context;
 private readonly int _timeout = timeout;private readonly Action? _verifySource=verifySource;
 /// <summary>
 /// Serializes the value to JSON and hashes it with SHA-256, returning uppercase hex. Any change in
 /// a serialized field gives a different string, which is how a confirmed command is matched to the
 /// state that was previewed.
 /// </summary>
 internal static string Version(object value)=> Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
 /// <summary>
 /// A missing key or a null value yields 0, so absent link columns read as "no link".
 /// </summary>
 private static int I(Dictionary<string,object>r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
 /// <summary>
 /// A missing key or a null value yields an empty string.
 /// </summary>
 private static string S(Dictionary<string,object>r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
 private Task<List<Dictionary<string,object?>>> Read(SqlTransaction t,string sql,CancellationToken ct,params (string,object?)[]args)=>SqlRowReader.Read(_connection,t,sql,_timeout,ct,args);
 private async Task<List<Dictionary<string,object?>>> References(SqlTransaction t,string table,string key,IEnumerable<int>values,CancellationToken ct){
  var result=new List<Dictionary<string,object?>>();
  foreach(var batch in values.Where(v=>v>0).Distinct().Order().Chunk(500)){
   var b=batch.Select((v,i)=>("@r"+i,(object?)v)).ToArray();
   var c=await Read(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}] IN({string.Join(',',b.Select(p=>p.Item1))}) ORDER BY [{key}]",ct,b);
   if(c.Count!=batch.Length)throw new CardRuleException("Bağlı hesap bulunamadı: "+table);result.AddRange(c);
  }
  return result;
 }private void Visible(Dictionary<string,object?>row,bool company=true){
  if(company&&S(row,"SirketKodu")!=_context.Company||row.GetValueOrDefault("GizliBelge") is true&&!_context.CanHidden)
   throw new ErpAccessDeniedException();
  if(_context.Access.Unrestricted)return;
  foreach(var p in new[]{("YetkiKodu",_context.Access.Codes),("BolumKodu",_context.Access.Departments)})if(S(row,p.Item1) is {Length:>0}v&&!p.Item2.Contains(v))throw new ErpAccessDeniedException();
 }
 internal static Task DemandDate(SqlConnection c,SqlTransaction t,string company,int module,DateTime date,int timeout,CancellationToken ct)=>
  ErpDocumentPeriodRules.DemandDate(c,t,company,module,date,timeout,ct);
 private async Task<(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Refs,List<PostedRecordOwner> Owner)> Source(PostedRecordDefinition mode,int id,string operation,SqlTransaction t,CancellationToken ct){
  // Locks the header row until commit. A row that is missing or belongs to another company is
  // reported as access denied, not as not found.
  var reads=await Read(t,$"SELECT * FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{mode.Key}]=@id AND SirketKodu=@company",ct,("@id",id),("@company",_context.Company));
  var header=reads.SingleOrDefault()??throw new ErpAccessDeniedException();
  Visible(header);
  // The definition resolved from the stored Turu must still be the one the caller opened with.
  if(PostedRecordDefinition.Get(mode.Kind,I(header,"Turu"))!=mode)throw new CardRuleException("Kaynak kayıt türü değişti. İşlemi yeniden açın.");
  // The header date checked here is reused later for the period rule and the cash lock date.
  if(header.GetValueOrDefault("Tarih") is not DateTime date)throw new CardRuleException("Kaynak kayıt tarihi bulunamadı.");
  await DemandDate(_connection,t,_context.Company,mode.Module,date,_timeout,ct);
  // Deleting an invoice or fixed asset is refused if the header is flagged as sent. For Turu 2 or
  // 10 it is also refused if a row with the same No in the matching serial table is flagged as
  // sent.
  if(mode.Kind is "Invoice" or "FixedAsset"&&operation=="delete"){
   var serialType=I(header,"Turu");
   var serialTable=serialType switch{2=>"EMustahsilMakbuzu",10=>"ESerbestMeslekMakbuzu",_=>null};
   var sent=header.GetValueOrDefault("GibeGonderildi") is true;
   if(sent||serialTable!=null&&(await Read(t,"SELECT TOP(1) Id FROM dbo.["+serialTable+"] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND GibeGonderildi=1",ct,("@company",_context.Company),("@number",S(header,"No")))).Count>0)
    throw new CardRuleException("GİB'e gönderilmiş belge silinemez; muhasebe kaydı kaldırılmadı.");
  }
  // Customer detail rows are limited to HareketModul=2.
  var g=mode.Kind=="Customer"?" AND HareketModul=2":"";
  var details=mode.Detail==null?new List<Dictionary<string,object?>>():await Read(t,$"SELECT * FROM dbo.[{mode.Detail}] WITH(UPDLOCK,HOLDLOCK) WHERE [{mode.Link}]=@id{g} ORDER BY ID",ct,("@id",id));
  var owners=new List<PostedRecordOwner>{new(mode.Table,mode.Key,header)};
  // For Bank records, linked invoice ids come from each line's KrediMasrafOdemeFaturasi plus the
  // header's BagliBelgeFaturaId. Only positive values are kept, with no duplicates, in sorted
  // order.
  var invoiceIds=mode.Kind=="Bank"?details.Select(r=>I(r,"KrediMasrafOdemeFaturasi")).Append(I(header,"BagliBelgeFaturaId")).Where(v=>v>0).Distinct().Order().ToArray():[];
  foreach(var invoiceId in invoiceIds){
   var invoice=(await Read(t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id",ct,("@id",invoiceId))).SingleOrDefault()??throw new CardRuleException("Bağlı fatura bulunamadı.");
   // Each linked invoice becomes an extra owner, and its date is checked against module 3. Its
   // lines are appended to details, so the reference and visibility scans below include them.
   Visible(invoice);if(invoice.GetValueOrDefault("Tarih") is not DateTime invoiceDate)throw new CardRuleException("Bağlı fatura tarihi doğrulanamadı.");await DemandDate(_connection,t,_context.Company,3,invoiceDate,_timeout,ct);owners.Add(new("Belgeler","BelgeId",invoice));details.AddRange(await Read(t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY ID",ct,("@id",invoiceId)));
  }
  // Detail rows without a SirketKodu column skip only the company comparison.
  foreach(var d in details)Visible(d,d.ContainsKey("SirketKodu"));
  if(operation!="unpost"){
   if(mode.Kind=="CompanyCard"&&(header.GetValueOrDefault("Kilitlendi") is true||header.GetValueOrDefault("Onaylandi") is true))throw new CardRuleException("Firma kredi kartı kaydı kilitli/onaylı; önce ilgili durum işlemini geri alın. Muhasebe kaydı kaldırılmadı.");
   // An approved Cash header, or any approved bank line (a row with a BankaFisId key), blocks the
   // operation unless the user is Admin or ChangeApproved.
   if(!_context.Admin&&!_context.ChangeApproved&&(mode.Kind=="Cash"&&header.GetValueOrDefault("Onaylandi") is true||mode.Kind=="Bank"&&details.Where(r=>r.ContainsKey("BankaFisId")).Any(r=>r.GetValueOrDefault("Onaylandi") is true)))throw new ErpAccessDeniedException();
  }
  var refs=new List<Dictionary<string,object?>>();
  var cardBanks=new HashSet<int>();
  // Tables are processed in this order on purpose. KrediKartlari runs before BankaHesaplari, so
  // the bank accounts found on credit cards (cardBanks) are also read and checked.
  foreach(var (table,key,fields) in new[]{("Cariler","CariId",new[]{"CariId","ResmiFaturaCariId","VerenCariId","VerilenCariId"}),("KasaKartlari","ID",new[]{"KasaId","PesinKasaId"}),("KrediKartlari","Id",new[]{"KrediKartId","PesinFirmaKKartId"}),("BankaHesaplari","ID",new[]{"BankaId","GirisBankaId","BankaHesapId","BankaHesabiId","PesinBankaId"}),("Malzemeler","MalzemeId",new[]{"MalzemeId"}),("Personel","PersonelId",new[]{"PersonelId"}),("MuhasebeHesapPlani","Id",new[]{"MuhasebeHesapId"})}){
   // Ids are taken from every detail row and every owner header, so references made by linked
   // invoices are validated too.
   var values=details.SelectMany(r=>fields.Select(f=>I(r,f))).Concat(owners.Select(o=>o.Header).SelectMany(r=>fields.Select(f=>I(r,f))))
    .Concat(table=="BankaHesaplari"?cardBanks:[]);
   foreach(var row in await References(t,table,key,values,ct)){
    Visible(row);if(table=="KrediKartlari"&&I(row,"BankaHesapId")>0)cardBanks.Add(I(row,"BankaHesapId"));
    if(table=="Cariler"&&!_context.Access.Unrestricted&&_context.Access.HiddenTypes.Contains((short)I(row,"Turu")))throw new ErpAccessDeniedException();
    // A cash card whose KilitTarihi falls on or after the record's date blocks the operation.
    if(table=="KasaKartlari"&&row.GetValueOrDefault("KilitTarihi") is DateTime lockedDate&&date.Date<=lockedDate.Date)throw new CardRuleException("İlgili kasa geçmişi kilitlenmiş; işlem yapılamaz.");
    refs.Add(row);
   }
  }
  if(mode.Kind=="Cheque")foreach(var line in details.Where(r=>I(r,"CekSenetId")>0)){
   // The item is a cheque if the line's Cek is true, or if Senet is not true and the header Turu
   // is below 11; otherwise it is a note.
   var cheque=line.GetValueOrDefault("Cek") is true||line.GetValueOrDefault("Senet") is not true&&I(header,"Turu")<11;
   var invoice=(await References(t,cheque?"Cekler":"Senetler","Id",[I(line,"CekSenetId")],ct)).Single();Visible(invoice);refs.Add(invoice);
   // Collects the item's movements that belong to other bordros (BordroId null or different from
   // id); these are used for the later-movement test.
   var writeRows=await Read(t,"SELECT * FROM dbo.CekSenetHareketleri WITH(HOLDLOCK) WHERE CekSenetId=@card AND ["+(cheque?"Cek":"Senet")+"]=1 AND (BordroId IS NULL OR BordroId<>@id) ORDER BY Id",ct,("@card",I(line,"CekSenetId")),("@id",id));foreach(var h in writeRows){Visible(h);refs.Add(h);}
   if(operation!="unpost"&&I(header,"Turu") is >=1 and <=4 or >=11 and <=14){
    var t0=I(header,"Turu");var islemBordroTuru=I(header,"IslemBordroTuru");var teminat=header.GetValueOrDefault("Teminat") is true;
    var expected=ChequeMovementStateRules.Expected(t0,islemBordroTuru,teminat,line.GetValueOrDefault("SonrakiDurumu") is null?null:I(line,"SonrakiDurumu"));
    // The item's current Durumu must equal the state this record should have left, and no other
    // movement may count as later. Otherwise undoing this record would overwrite later processing.
    if(invoice.GetValueOrDefault("Durumu")==null||I(invoice,"Durumu")!=expected||writeRows.Any(h=>ChequeMovementStateRules.Later(I(line,"Id"),line.GetValueOrDefault("Tarih") as DateTime?,I(h,"Id"),h.GetValueOrDefault("Tarih") as DateTime?)))throw new CardRuleException("Çek/senet sonraki işlem görmüş veya durumu değişmiş. Önce sonraki işlemleri geri alın; muhasebe kaydı kaldırılmadı.");
   }
  }
  return(header,details,refs,owners);
 }
 internal async Task<object> Execute(PostedRecordDefinition mode,int id,string operation,Func<int,SqlTransaction,Task<SourcePostingPreview>>preview,Func<SourcePostingPreview,SqlTransaction,Task>remove,CancellationToken ct,PostedRecordCommand?command=null,bool preservePosting=false,bool skipWarning=false,Func<IReadOnlyList<PostedRecordOwner>,Task>? authorizeOwners=null){
  // Only the three operations below are accepted, and the id must be positive.
  if(id<=0||operation is not("edit" or "delete"or"unpost"))throw new ArgumentException("Kaynak kayıt/işlem seçimi geçersiz.");
  // A command must be confirmed and match the current scope, id and operation; without a command
  // the call only previews.
  if(command!=null&&(!command.Confirmed||command.Scope!=_context.Scope||command.Id!=id||command.Operation!=operation))throw new CardRuleException("Kapsam veya muhasebe kaldırma onayı geçersiz.");
  _verifySource?.Invoke();
  await using var t=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var source=await Source(mode,id,operation,t,ct);var header=source.Header;
  // Covers invoices reached through bank links, not only the record's own header.
  if(operation=="delete"&&source.Owner.Any(o=>o.Table=="Belgeler"&&o.Header.GetValueOrDefault("GibeGonderildi") is true))throw new CardRuleException("GİB'e gönderilmiş fatura silinemez; muhasebe kaydı kaldırılmadı.");
  if(authorizeOwners!=null)await authorizeOwners(source.Owner);
  // Preservation is honoured only if some invoice owner's Turu allows it.
  preservePosting=preservePosting&&source.Owner.Any(o=>o.Table=="Belgeler"&&PostedInvoiceRules.CanPreserve(I(o.Header,"Turu"),true));
  // The SortedSet removes duplicate posting ids and keeps them in ascending order for the reads
  // and removals below.
  var postingIds=new SortedSet<int>();
  foreach(var owner in source.Owner)if(I(owner.Header,"MuhasebeFisId")>0)postingIds.Add(I(owner.Header,"MuhasebeFisId"));
  if(mode.Kind=="Bank")foreach(var line in source.Details.Where(r=>r.ContainsKey("BankaFisId"))){if(I(line,"MuhasebeFisId")>0)postingIds.Add(I(line,"MuhasebeFisId"));}
  if(mode.PostingModule is int module){
   // Customer postings match by source reference, same calendar date and KaynakTuru=2; the other
   // kinds match by KaynakBelgeTuru equal to the module. The Tarih indexer is safe because Source
   // already required a DateTime.
   foreach(var r in await Read(t,"SELECT DISTINCT f.Id FROM dbo.MuhasebeFisleri f WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) ON d.FisId=f.Id WHERE f.SirketKodu=@company AND d.KaynakBelgeReferans=@id"+(mode.Kind=="Customer"?" AND CONVERT(date,f.Tarih)=CONVERT(date,@date) AND f.KaynakTuru=2":" AND d.KaynakBelgeTuru=@module")+" ORDER BY f.Id",ct,("@company",_context.Company),("@module",module),("@id",id),("@date",header["Tarih"]!)))postingIds.Add(I(r,"Id"));
   if(mode.Kind is "Bank" or "Cheque"&&S(header,"No").Length>0){
    var legacy=await Read(t,"SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KaynakTuru=@module AND Aciklama4=@number AND CONVERT(date,Tarih)=CONVERT(date,@date) ORDER BY Id",ct,("@company",_context.Company),("@module",module),("@number",S(header,"No")),("@date",header["Tarih"]!));
    // If a posting matched only by No and date is not already linked, and another record of the
    // same table shares that No and date, the match is ambiguous, so it throws.
    if(legacy.Any(r=>!postingIds.Contains(I(r,"Id")))&&(await Read(t,$"SELECT [{mode.Key}] FROM dbo.[{mode.Table}] WITH(HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND CONVERT(date,Tarih)=CONVERT(date,@date) AND [{mode.Key}]<>@id",ct,("@company",_context.Company),("@number",S(header,"No")),("@date",header["Tarih"]!),("@id",id))).Count>0)throw new CardRuleException("Eski muhasebe bağlantısının numara/tarihi birden fazla kaynak kayda karşılık geliyor. Bağlantıların eşleştirilmesi gerekiyor; muhasebe kaydı kaldırılmadı.");
    foreach(var r in legacy)postingIds.Add(I(r,"Id"));
   }
  }
  var posted=source.Owner.Any(o=>o.Header.GetValueOrDefault("Muhasebelesti") is true)||postingIds.Count>0;
  // A preserved edit commits the locks-only transaction and leaves postings untouched, and it
  // rejects any removal command.
  if(preservePosting&&operation is "edit"){
   if(command!=null)throw new CardRuleException("Bu düzenlemede muhasebe kaydı korunmalıdır; kaldırmak için muhasebe kaldırma komutunu kullanın.");
   _verifySource?.Invoke();
   await t.CommitAsync(ct);
   return new{Id=id,mode.Kind,Posted=posted,Preserved=true};
  }
  var postings=new List<SourcePostingPreview>();
  // Posting ids whose row no longer exists are skipped; each remaining one is expanded by the
  // caller's preview delegate.
  foreach(var postingId in postingIds)if((await Read(t,"SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",postingId))).Count!=0)postings.Add(await preview(postingId,t));
  var version=Version(new{source.Header,source.Details,source.Refs,source.Owner,Postings=postings});
  // A preview commits without changes and returns the hash the later command must echo.
  if(command==null){
   _verifySource?.Invoke();
   await t.CommitAsync(ct);
   return new{Id=id,Kind=mode.Kind,No=S(header,"No"),Controlled=header.GetValueOrDefault("KontrolEdildi") is true,Archived=header.GetValueOrDefault("Arsivlendi") is true,Scope=_context.Scope,Version=version,Posted=posted,
    Preserved=preservePosting,SkipWarning=skipWarning,Postings=postings};
  }
  // On a mismatch the exception leaves the transaction uncommitted, and disposal rolls it back.
  if(command.Version!=version)throw new CardRuleException("Kaynak kayıt, muhasebe fişi veya bağlı kayıtlar değişti. Onayı yenileyin.");
  foreach(var p in postings)await remove(p,t);
  if(posted){
   // Owners that are flagged or still carry a posting id are reset. Audit columns are written only
   // when the header already has them.
   foreach(var o in source.Owner.Where(o=>o.Header.GetValueOrDefault("Muhasebelesti") is true||I(o.Header,"MuhasebeFisId")>0)){
    var cg=new Dictionary<string,object?>{["Muhasebelesti"]=false,["MuhasebeFisId"]=0};
    foreach(var p in new[]{("DuzeltenKullaniciId",(object?)_context.UserId),("DuzeltenKullaniciAdiSoyadi",_context.UserName+" · Web App"),("DuzeltmeZamani",(object?)DateTime.Now)})if(o.Header.ContainsKey(p.Item1))cg[p.Item1]=p.Item2;
    await SqlRecordWriter.Write(_connection,t,o.Table,o.Key,I(o.Header,o.Key),cg,_timeout,ct);
   }
   await ErpBusinessLog.Write(_connection,t,_timeout,_context.Company,_context.UserId,_context.UserName,mode.Module,0,id,"Kaynak kayıt muhasebe kaldırma",false,ct);
  }
  _verifySource?.Invoke();
  await t.CommitAsync(ct);
  // Reports how many postings were removed.
  return new{Id=id,Removed=postings.Count};
 }
}
