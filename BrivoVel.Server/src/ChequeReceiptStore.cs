/*
 * Loads, checks and changes cheque and note receipt records, their cards and their attached files
 * in SQL Server. Each exposed operation runs inside Atomic, so all its queries share one
 * serializable transaction through the tx field. Delete and MarkPosted compare the caller's scope
 * and Version hash with the current graph to reject stale requests. They then delete or restore
 * cards, clear financial records and write business-log entries. Rows arrive as dictionaries and
 * are read through small typed helpers, and access lists in the context decide which customers a
 * user may reach.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed partial class ChequeReceiptStore{
 SqlConnection connection;
 ChequeReceiptContext context;
 int timeout;
 /// <summary>
 /// Invoked at the start of Delete and MarkPosted and again just before each returns.
 /// </summary>
 Action admin;
 /// <summary>
 /// Set only while Atomic runs and null otherwise; Rows and Execute pass it so their commands join
 /// the open transaction.
 /// </summary>
 SqlTransaction? tx;
 public ChequeReceiptStore(SqlConnection connection,ChequeReceiptContext context,int timeout,Action verify){this.connection=connection;this.context=context;this.timeout=timeout;admin=verify;}
 /// <summary>
 /// An absent key or null value reads as 0; the decimal and string readers below follow the same
 /// rule, giving 0 and "".
 /// </summary>
 static int I(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
 static decimal N(Dictionary<string,object?> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
 static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k),CultureInfo.InvariantCulture)??"";
 /// <summary>
 /// Only a stored true counts; null, an absent key or any non-bool value reads as false.
 /// </summary>
 static bool B(Dictionary<string,object?> r,string k)=>r.GetValueOrDefault(k) is bool b&&b;
 /// <summary>
 /// Decimals become invariant-culture strings, so 1234.50m goes out as "1234.50" whatever the
 /// server culture; other values pass unchanged.
 /// </summary>
 static object Wire(Dictionary<string,object?> r)=>r.ToDictionary(p=>p.Key,p=>p.Value is decimal m?m.ToString(CultureInfo.InvariantCulture):p.Value);
 Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
 async Task Execute(string sql,CancellationToken ct,params (string,object?)[] args){
  using var q=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};
  // Null arguments are sent as DBNull so the parameter is still declared.
  foreach(var (name,value) in args)q.Parameters.AddWithValue(name,value??DBNull.Value);
  await q.ExecuteNonQueryAsync(ct);}
 async Task<T> Atomic<T>(Func<Task<T>> f,CancellationToken ct){
  // Serializable isolation keeps rows read inside f from changing, and blocks new matching rows,
  // until commit.
  using var t=connection.BeginTransaction(IsolationLevel.Serializable);
  tx=t;
  // Rollback uses CancellationToken.None so a cancelled request still undoes its work; tx is
  // cleared in finally so later commands don't point at a finished transaction.
  try{var result=await f();await t.CommitAsync(ct);return result;}
  catch{await t.RollbackAsync(CancellationToken.None);throw;}
  finally{tx=null;}}
 /// <summary>
 /// Unrestricted access passes every row; otherwise an empty code counts as open, so BolumKodu ""
 /// with a YetkiKodu listed in Codes passes, while a BolumKodu missing from Departments fails.
 /// </summary>
 bool Scoped(Dictionary<string,object?> r)=>context.Bank.Access.Unrestricted||(S(r,"BolumKodu")==""||context.Bank.Access.Departments.Contains(S(r,"BolumKodu")))&&(S(r,"YetkiKodu")==""||context.Bank.Access.Codes.Contains(S(r,"YetkiKodu")));
 /// <summary>
 /// A row reads as locked when its lock column (the joined Lock_Version, or the named flag) holds a value other than false.
 /// </summary>
 bool Access(Dictionary<string,object?> r,string key="locked")=>r.GetValueOrDefault(key) is not (null or DBNull or false);
 async Task<Dictionary<string,object?>> Customer(int id,CancellationToken ct){
  // A missing row, or one from another company, throws the same access-denied exception as a
  // forbidden one; HOLDLOCK keeps the row stable for the rest of the transaction.
  var r=(await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // Restricted users are also refused customers whose Turu is listed in HiddenTypes.
  if(!Scoped(r)||!context.Bank.Access.Unrestricted&&context.Bank.Access.HiddenTypes.Contains((short)I(r,"Turu")))throw new ErpAccessDeniedException();
  return r;}
 /// <summary>
 /// Hex SHA-256 of the value's JSON form; callers send back the Version they read, so any change to
 /// the graph in between rejects the request.
 /// </summary>
 static string Version(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
 /// <summary>
 /// Returns each file's size and content hash rather than its bytes, ordered by Id, with update
 /// locks held.
 /// </summary>
 async Task<List<Dictionary<string,object?>>> Attachments(int id,CancellationToken ct)=>await Rows("SELECT Id,DosyaAdi,Aciklama,Uzanti,DosyaTuru,DATALENGTH(Belge) Size,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.CekSenetBordroDokumanBelge WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY Id",ct,("@id",id));
 /// <summary>
 /// Reads the receipt first in the same transaction, then returns one file as base64; a missing or
 /// empty file is refused like a denied one, and a null DosyaTuru falls back to
 /// application/octet-stream.
 /// </summary>
 internal Task<object> AttachmentFile(int id,int fileId,CancellationToken ct)=>Atomic<object>(async()=>
 {var graph=await Read(id,ct);var r=(await Rows("SELECT * FROM dbo.CekSenetBordroDokumanBelge WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Id=@file ORDER BY Id",ct,("@id",id),("@file",fileId))).SingleOrDefault()??throw new ErpAccessDeniedException();if(r["Belge"] is not byte[] x||x.Length==0)throw new ErpAccessDeniedException();return new{Ok=true,FileName=(string)r["DosyaAdi"]!,MediaType=(string)(r["DosyaTuru"]??"application/octet-stream"),Data=Convert.ToBase64String(x)};},ct);
 async Task SaveAttachments(ChequeReceiptInput input,int id,CancellationToken ct){
  // Null leaves attachments untouched, while an empty array deletes every stored file below.
  if(input.Attachments==null)return;
  // Rejects more than 100 entries, negative ids, names with a path or over 255 characters, null
  // descriptions, and a positive id listed twice.
  if(input.Attachments.Length>100||input.Attachments.Any(f=>f==null||f.Id<0||string.IsNullOrWhiteSpace(f.Name)||f.Name!=Path.GetFileName(f.Name)||f.Name.Length>255||f.Description==null)||input.Attachments.Where(f=>f.Id>0).GroupBy(f=>f.Id).Any(g=>g.Count()>1))throw new ArgumentException("Bordro belge/doküman listesi geçersiz.");
  var old=await Attachments(id,ct);
  // A positive id must name a stored file of this receipt and may not carry new content.
  foreach(var f in input.Attachments.Where(f=>f.Id>0))if(!old.Any(o=>I(o,"Id")==f.Id)||f.Data!=null)throw new ErpAccessDeniedException();
  // Stored files absent from the input are deleted.
  foreach(var f in old.Where(f=>!input.Attachments.Any(a=>a.Id==I(f,"Id"))))await Execute("DELETE dbo.CekSenetBordroDokumanBelge WHERE Id=@file AND BelgeId=@id",ct,("@file",I(f,"Id")),("@id",id));
  // Running total of decoded new-file bytes: one file may reach 16 MB and all new files 20 MB, so
  // three 7 MB files fail on the third, at 21 MB.
  long size=0;
  // Kept files only get their description rewritten, and renaming is refused; new files are
  // decoded from base64 and typed by extension, with unknown extensions stored as
  // application/octet-stream.
  foreach(var f in input.Attachments) if(f.Id>0){if(S(old.Single(o=>I(o,"Id")==f.Id),"DosyaAdi")!=f.Name)throw new ArgumentException("Kayıtlı dosyanın adı değiştirilemez.");await Write("CekSenetBordroDokumanBelge","Id",f.Id,new Dictionary<string,object?>{{"Aciklama",f.Description}},ct,false);}
  else
  {byte[] data;try{data=Convert.FromBase64String(f.Data??throw new ArgumentException("Yeni dosya içeriği eksik."));}catch(FormatException){throw new ArgumentException("Dosya içeriği geçersiz.");}size+=data.Length;if(data.Length>16*1024*1024||size>20*1024*1024)throw new ArgumentException("Bir dosya 16 MB, tek kayıt isteğinin yeni dosyaları toplam 20 MB sınırını aşamaz.");var ex=Path.GetExtension(f.Name);var type=ex.ToLowerInvariant()switch{".pdf"=>"application/pdf",".xls"=>"application/xls",".xlsx"=>"application/xlsx",".jpg"=>"application/jpg",".png"=>"application/png",".doc"=>"application/doc",".docx"=>"application/docx",".zip"=>"application/zip",".rar"=>"application/rar",_=>"application/octet-stream"};await Write("CekSenetBordroDokumanBelge","Id",0,new Dictionary<string,object?>{{"BelgeId",id},{"DosyaAdi",f.Name},{"Aciklama",f.Description},{"Belge",data},{"BelgeTuru",0},{"BelgeTuruYazi",""},{"DosyaTuru",type},{"Uzanti",ex},{"YuklemeKonumu","Web App"},{"SessionCode",context.Scope},{"KullaniciId",context.Bank.UserId}},ct,false);}
 }
 /// <summary>
 /// Allowed only for Turu 1, 2, 11 or 12; Turu above 10 picks layout 11, otherwise 5, and a card
 /// shared by several lines is listed once.
 /// </summary>
 internal Task<object> PrintCardIds(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Read(id,ct);if(I(g.Header,"Turu") is not (1 or 2 or 11 or 12))throw new CardRuleException("Matbu kart çıktısı yalnız çek/senet giriş ve çıkış bordrolarında kullanılır.");return new{Layout=I(g.Header,"Turu")>10?11:5,Cards=g.Lines.Select(l=>I(l,"CekSenetId")).Distinct().ToArray()};},ct);
 internal Task<object> Delete(ChequeReceiptCommand input,CancellationToken ct)=>Atomic<object>(async()=>{
  // Scope and Version must match what the caller read, and Reversible runs before any change; Turu
  // above 10 works on Senetler, otherwise on Cekler.
  admin.Invoke();var g=await Read(input.Id,ct);if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();if(input.Version!=Version(g))throw new CardRuleException("Bordro veya bağlı kayıtları değişmiş. Yeniden açın.");await Reversible(g,ct);var type=I(g.Header,"Turu");var notes=type>10;var table=notes?"Senetler":"Cekler";
  // A card whose Tur matches the receipt type (Tur 1 with Turu 1 or 11, Tur 2 with Turu 2 or 12)
  // is deleted; any other card goes to RestoreCard.
  foreach(var ln in g.Lines){var c=g.Cards.Single(b=>I(b,"Id")==I(ln,"CekSenetId"));if(((type is 1 or 11)&&I(c,"Tur")==1)||((type is 2 or 12)&&I(c,"Tur")==2)){
   // A card that also appears in another receipt's history cannot be deleted.
   if(g.History.Any(h=>I(h,"CekSenetId")==I(c,"Id")&&I(h,"BordroId")!=input.Id))throw new CardRuleException("Silinecek kartın başka bağlı hareketleri var.");
   var guid=S(c,notes?"SenetParcaGuid":"CekParcaGuid");
   // The part rows under the card's Guid are deleted only when no other card shares that Guid.
   if(guid!=""){var parts=await Rows("SELECT Id FROM dbo."+table+" WHERE "+(notes?"SenetParcaGuid":"CekParcaGuid")+"=@guid AND Id<>@id",ct,("@guid",guid),("@id",I(c,"Id")));if(parts.Count>0)throw new CardRuleException("Kartın parça dağılımı başka kartla ortak kullanılıyor.");await Execute("DELETE dbo."+(notes?"SenetParcalama":"CekParcalama")+" WHERE Guid=@guid",ct,("@guid",guid));}
   await Execute("DELETE dbo."+table+" WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(c,"Id")),("@company",context.Bank.Company));await ErpBusinessLog.Write(connection,tx,timeout,context.Bank.Company,context.Bank.UserId,context.Bank.UserName,6,notes?1:0,I(c,"Id"),"Bordro silme ile kart silindi · No: "+S(c,"No"),false,ct);
  }
  else{
   await RestoreCard(table,c,ln,ct);
  }
 }
  // After the cards come DeleteFinancial, then the files, then the header, and finally a log entry
  // carrying PreviousHtml of the graph.
  await DeleteFinancial(g,ct);
  await Execute("DELETE dbo.CekSenetBordroDokumanBelge WHERE BelgeId=@id",ct,("@id",input.Id));
  await Execute("DELETE dbo.CekSenetBordrolari WHERE ID=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",context.Bank.Company));
  await ErpBusinessLog.Write(connection,tx,timeout,context.Bank.Company,context.Bank.UserId,context.Bank.UserName,6,2,input.Id,"Çek/senet bordrosu silindi · No: "+S(g.Header,"No"),false,ct,previousHtml:PreviousHtml(g));
  admin.Invoke();return new{Id=input.Id};},ct);
 /// <summary>
 /// Toggles the posted flag after the date check; it is refused when an accounting fiche is linked,
 /// or when marking a hidden document, though unmarking one is allowed.
 /// </summary>
 internal Task<object> MarkPosted(ChequeReceiptCommand input,CancellationToken ct)=>Atomic<object>(async()=>{admin.Invoke();var g=await Read(input.Id,ct);if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();if(input.Version!=Version(g))throw new CardRuleException("Bordro değişti. Yeniden açın.");await DateUnlocked(Convert.ToDateTime(g.Header["Tarih"]),ct);if(I(g.Header,"MuhasebeFisId")>0)throw new CardRuleException("Bordronun bağlı muhasebe fişi var. İlgili fişi açın.");var marked=B(g.Header,"Muhasebelesti");if(!marked&&B(g.Header,"GizliBelge"))throw new CardRuleException("Gizli belge muhasebeleşti olarak işaretlenemez.");
  // MuhasebeFisId is written as 0 either way, and the result reports the new flag.
  await Write("CekSenetBordrolari","ID",input.Id,new Dictionary<string,object?>{{"Muhasebelesti",!marked},{"MuhasebeFisId",0}},ct,false);await ErpBusinessLog.Write(connection,tx,timeout,context.Bank.Company,context.Bank.UserId,context.Bank.UserName,6,2,input.Id,marked?"Çek/senet bordrosu muhasebe işareti kaldırıldı":"Çek/senet bordrosu muhasebeleşti olarak işaretlendi",false,ct,false);admin.Invoke();return new{Id=input.Id,Marked=!marked};},ct);
 /// <summary>
 /// When NoteOnly is set, a type is allowed only if being above 10 matches it.
 /// </summary>
 void DemandType(int type){if(context.NoteOnly.HasValue&&(type>10)!=context.NoteOnly.Value)throw new ErpAccessDeniedException();}
 /// <summary>
 /// Type 14 with a card of Tur 1 needs CanReadNotesGuide.
 /// </summary>
 void DemandGuideType(int type,Dictionary<string,object?> card){if(type==14&&I(card,"Tur")==1&&!context.CanReadNotesGuide)throw new ErpAccessDeniedException();}
}
