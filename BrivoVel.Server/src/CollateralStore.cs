namespace BrivoVel.Server;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Text.Json;
using System.Threading;using System.Threading.Tasks;using System.Data;using System.Data.Common;
/// <summary>
/// One instance works on one connection and one session context; the transaction field is set only
/// while Atomic runs its work, so a method called outside Atomic sends its commands with a null
/// transaction.
/// </summary>
internal sealed class CollateralStore{
/// <summary>
/// timeout is applied as the command timeout (seconds for SqlCommand) on every statement;
/// transaction is shared mutable state that Atomic sets and clears, and every helper passes it on
/// so its commands enlist in the open transaction.
/// </summary>
SqlConnection connection;CollateralContext context;int timeout;SqlTransaction? transaction;
public CollateralStore(SqlConnection connection,CollateralContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}
/// <summary>
/// Supplies the company code, user id and name and the access settings that nearly every query and
/// check below uses.
/// </summary>
BankContext Bank=>context.Bank;
// ------------------------------------------------------------------ low-level
internal static int I(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
/// <summary>
/// N, S and B read one column from a row dictionary with defaults: a missing or null value gives 0
/// for N and an empty string for S, and B is true only when the value is a boxed bool true, so a
/// null or an integer 1 reads as false.
/// </summary>
internal static decimal N(Dictionary<string,object?> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);
internal static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
internal static bool B(Dictionary<string,object?> r,string k)=>r.GetValueOrDefault(k) is bool b&&b;
/// <summary>
/// Maps a posting stage to the table holding the posted flag and the column that receives the
/// MuhasebeFisleri id, e.g. stage 4 gives AkreditifOdemePlani, OdemeMuhasebelesti and
/// OdemeMuhasebeFisId; any other value throws, which is why several callers evaluate Stage(stage)
/// first just to validate the argument.
/// </summary>
internal static (string Table,string Flag,string Number) Stage(int stage)=>stage switch{
 1=>("Akreditifler","MuhasebelestiIlkAcilis","MuhasebeFisIdIlkAcilis"),2=>("Akreditifler","MuhasebelestiKesinlesme","MuhasebeFisIdKesinlesme"),
 3=>("Akreditifler","Muhasebelesti","MuhasebeFisId"),4=>("AkreditifOdemePlani","OdemeMuhasebelesti","OdemeMuhasebeFisId"),
 _=>throw new ArgumentException("Muhasebeleştirme aşaması geçersiz.")};
Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string Name,object? Value)[] args)
=>SqlRowReader.Read(connection,transaction,sql,timeout,ct,args.Prepend(("@company",Bank.Company)).ToArray());
/// <summary>
/// Runs a statement that returns no rows; null argument values are sent as DBNull.Value so the
/// parameter is still supplied to SQL Server.
/// </summary>
async Task Exec(string sql,CancellationToken ct,params (string Name,object? Value)[] args){
using var cmd=new SqlCommand(sql,connection,transaction);cmd.CommandTimeout=timeout;foreach(var a in args.Prepend(("@company",Bank.Company)))cmd.Parameters.AddWithValue(a.Name,a.Value??DBNull.Value);await cmd.ExecuteNonQueryAsync(ct);}
/// <summary>
/// Generic insert or update: id 0 means insert, and callers use the return value of an id-0 call as
/// the new row's key.
/// </summary>
async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){
// The table's schema is read on every call, the decimal conversion is applied to the values, and
// validation is told whether this is an insert so it can apply insert-only rules before anything
// is written.
var schema=await SqlRecordSchema.Read(connection,transaction,table,timeout,ct);values=SqlErpDecimalConversion.Generated(schema,values);SqlRecordSchema.Validate(schema,values,id==0);
return await SqlRecordWriter.Write(connection,transaction,table,key,id,values,timeout,ct);}
/// <summary>
/// Serializable isolation together with the HOLDLOCK and UPDLOCK hints keeps every row and range
/// read during work locked until commit; if work throws, the using block disposes the uncommitted
/// transaction, which rolls it back, and finally clears the field. Calls must not nest, since
/// SqlConnection does not allow a second transaction while one is open.
/// </summary>
internal async Task<T> Atomic<T>(Func<Task<T>> work,CancellationToken ct=default){using var outerTransaction=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var current=(SqlTransaction)outerTransaction;try{transaction=current;var value=await work();await current.CommitAsync(ct);return value;}finally{transaction=null;}}
/// <summary>
/// Rejects a write when the client's scope or graph fingerprint no longer matches; the scope is
/// tested first, so a changed session is reported even when the data also changed.
/// </summary>
void Check(string scope,string version,object graph){
if(scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket/bölüm oturumu değişti. Kaydı yeniden açın.");
if(version!=Version(graph))throw new CardRuleException("Kayıt veya bağlı kayıtlar değişti. Kaydı yeniden açın.");}
/// <summary>
/// Serializes the value to JSON, hashes it with SHA-256 and returns 64 uppercase hex characters;
/// any changed value, added row or different key order in the dictionaries gives a different
/// version.
/// </summary>
internal static string Version(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
/// <summary>
/// Copies a row with decimals turned into invariant strings that keep their scale, e.g. 1234.50m
/// becomes "1234.50"; other values are passed through unchanged.
/// </summary>
internal static Dictionary<string,object?> Exact(Dictionary<string,object?> r)=>r.ToDictionary(p=>p.Key,p=>p.Value is decimal d?(object?)d.ToString(CultureInfo.InvariantCulture):p.Value);
/// <summary>
/// Refuses dates outside the SQL datetime range (before 1753-01-01) or in year 9999, then refuses
/// any date covered by a lock row in ModulKitleme for this module or for -1, which matches every
/// module; HOLDLOCK keeps the looked-up range locked until commit.
/// </summary>
async Task GuardDate(DateTime date,int module,CancellationToken ct){
if(date<new DateTime(1753,1,1)||date.Year>=9999)throw new ArgumentException("Tarih ERP sınırları dışında.");
var rows=await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@module",module),("@date",date));
if(rows.Count>0)throw new CardRuleException("İlgili tarih modül için kilitli.");}
/// <summary>
/// Business-log entry for the card itself, using the fixed codes 13 and 0 and the record id;
/// deleted and details are passed only by the delete paths.
/// </summary>
Task Log(int id,string title,bool add,CancellationToken ct,bool deleted=false,string? details=null)=>ErpBusinessLog.Write(connection,transaction,timeout,Bank.Company,Bank.UserId,Bank.UserName,13,0,id,title,add,ct,deleted,details:details);
/// <summary>
/// Loads a customer in the session company; a missing row and a forbidden one (authority code or
/// hidden customer type for a restricted user) both raise ErpAccessDeniedException. The active
/// check runs only when active is true, which Save passes when the selection changed, so an
/// existing link to an inactive customer stays valid.
/// </summary>
async Task<Dictionary<string,object?>> Customer(int id,bool active,CancellationToken ct){
var rows=await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id));
var r=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
if(!context.Code(r.GetValueOrDefault("YetkiKodu"))||(!Bank.Access.Unrestricted&&Bank.Access.HiddenTypes.Contains((short)I(r,"Turu"))))throw new ErpAccessDeniedException();
if(active&&!B(r,"Aktif"))throw new CardRuleException("Aktif cari hesap seçin.");return r;}
/// <summary>
/// Same pattern for bank accounts, without the hidden-type rule; the active test fails only when
/// Aktif is a bool false, so a null Aktif passes.
/// </summary>
async Task<Dictionary<string,object?>> Account(int id,bool active,CancellationToken ct){
var rows=await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id));
var r=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!context.Code(r.GetValueOrDefault("YetkiKodu")))throw new ErpAccessDeniedException();
if(active&&r.GetValueOrDefault("Aktif") is bool b&&!b)throw new CardRuleException("Aktif banka hesabı seçin.");return r;}
/// <summary>
/// Project id 0 means no project and is accepted; the authority check runs only when the table has
/// a YetkiKodu column, and any Durumu other than 0 is refused.
/// </summary>
async Task Project(int id,CancellationToken ct){if(id==0)return;
var rows=await Rows("SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));
var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
if(row.ContainsKey("YetkiKodu")&&!context.Code(row["YetkiKodu"]))throw new ErpAccessDeniedException();if(I(row,"Durumu")!=0)throw new CardRuleException("Aktif proje seçin.");}
/// <summary>
/// Loads a card header with update locks; the table name is spliced into the SQL but can only be
/// one of the two fixed names chosen on the next line.
/// </summary>
async Task<Dictionary<string,object?>> Header(string mode,int id,CancellationToken ct){
var table=mode=="guarantees"?"Teminatlar":"Akreditifler";
var rows=await Rows("SELECT * FROM dbo.{0} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company".Replace("{0}",table),ct,("@id",id));
var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
// Every linked customer and bank account is checked with active=false, so a card pointing at a
// customer or account the user may not see denies access to the whole card.
foreach(var f in mode=="guarantees"?new[]{"VerenCariId","VerilenCariId"}:new[]{"CariId"})if(I(row,f)>0)await Customer(I(row,f),false,ct);
if(I(row,"BankaId")>0)await Account(I(row,"BankaId"),false,ct);return row;}
/// <summary>
/// Plan rows of a guarantee come from TeminatKomisyonlari ordered by Id, those of a credit from
/// AkreditifOdemePlani ordered by TaksitNo then Id; these queries are not company-filtered, which
/// GraphFor makes up for by checking SirketKodu on each row.
/// </summary>
async Task<List<Dictionary<string,object?>>> Details(string mode,int id,CancellationToken ct)
=>await Rows(mode=="guarantees"?"SELECT * FROM dbo.TeminatKomisyonlari WITH(UPDLOCK,HOLDLOCK) WHERE TeminatId=@id ORDER BY Id":
"SELECT * FROM dbo.AkreditifOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE AkreditifId=@id ORDER BY TaksitNo,Id",ct,("@id",id));
/// <summary>
/// Plans holds the detail rows; Banks, Customers and Accounting are filled only for credits and
/// Movements only for guarantees. The whole record is what Version hashes, so every list here takes
/// part in conflict detection.
/// </summary>
internal sealed record Graph(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Plans,List<Dictionary<string,object?>> Banks,List<Dictionary<string,object?>> Customers,List<Dictionary<string,object?>> Movements,object? Accounting=null);
private async Task<Graph> GraphFor(string mode,int id,CancellationToken ct){
// Id 0 yields an empty graph, so the version a new card must present is Version of an empty Graph,
// which is what Open hands out for copies.
if(id==0)return new Graph([],[],[],[],[]);var header=await Header(mode,id,ct);var plans=await Details(mode,id,ct);
// A plan row whose SirketKodu is null is accepted; only a non-null value from another company
// denies access.
foreach(var plan in plans)if(plan.GetValueOrDefault("SirketKodu") is {} plannedCompany&&Convert.ToString(plannedCompany)!=Bank.Company)throw new ErpAccessDeniedException();
if(mode=="guarantees"){
 // Guarantee movements are joined with the card and the customer, bank account, Plasiyer, project
 // and department tables; the aliases CardAmount and BankaAdi are read by Open when it fills the
 // grid columns.
 var movements=await Rows(@"SELECT m.*,t.No,t.Tur,t.Tutar CardAmount,t.Baslangic,t.Bitis,c.Kodu CKodu,c.Adi CAdi,
b.HesapAdi BankaAdi,p.Kodu PKodu,p.Adi PAdi,pr.Kodu ProjeKodu,pr.Adi ProjeAdi,bol.Adi Bolum
FROM dbo.TeminatHareketleri m WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.Teminatlar t ON t.Id=m.TeminatId AND t.SirketKodu=@company
LEFT JOIN dbo.Cariler c ON c.CariId=m.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.BankaHesaplari b ON b.ID=m.BankaId AND b.SirketKodu=@company
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=m.PlasiyerId AND p.SirketKodu=@company
LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=m.ProjeId AND pr.SirketKodu=@company
LEFT JOIN dbo.Bolumler bol ON bol.BolumKodu=m.BolumKodu AND bol.SirketKodu=@company
WHERE m.TeminatId=@id ORDER BY m.Tarih,m.Id",ct,("@id",id));
 // Each movement must belong to the session company and a visible department, and its linked
 // customer and bank account must pass the same access checks as the header.
 foreach(var m in movements){if(S(m,"SirketKodu")!=Bank.Company||!context.DepartmentVisible(m.GetValueOrDefault("BolumKodu")))throw new ErpAccessDeniedException();
 if(I(m,"CariId")>0)await Customer(I(m,"CariId"),false,ct);if(I(m,"BankaId")>0)await Account(I(m,"BankaId"),false,ct);}
 return new Graph(header,plans,[],[],movements);}
 // Credit bank movements are those with HareketModul 7 and either type 44 pointing at the credit
 // (written by Bind) or type 47 pointing at one of its plan rows (written by Pay).
 var banks=await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND ((Turu=44 AND HareketBelgeId=@id) OR (Turu=47 AND HareketBelgeId IN(SELECT Id FROM dbo.AkreditifOdemePlani WHERE AkreditifId=@id))) ORDER BY ID",ct,("@id",id));
 // Customer movements are only the type-44 rows that Bind writes for the credit.
 var customers=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND Turu=44 AND HareketBelgeId=@id ORDER BY ID",ct,("@id",id));
 // Bank and customer movements must both be in the session company and a visible department; any
 // linked customer is also checked.
 foreach(var r in banks.Concat(customers)){if(S(r,"SirketKodu")!=Bank.Company||!context.DepartmentVisible(r.GetValueOrDefault("BolumKodu")))throw new ErpAccessDeniedException();if(I(r,"CariId")>0)await Customer(I(r,"CariId"),false,ct);}
 // The account of each bank movement is checked with Account, which raises
 // ErpAccessDeniedException for an account the user cannot see.
 foreach(var b in banks)await Account(I(b,"BankaId"),false,ct);
 // Vouchers referenced from any of the three posting columns of the credit or the payment column
 // of its plans; UNION merges the four id sources without duplicates.
 var accounting=await Rows(@"SELECT f.* FROM dbo.MuhasebeFisleri f WITH(UPDLOCK,HOLDLOCK)
WHERE f.Id IN(SELECT a.MuhasebeFisId FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdIlkAcilis FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdKesinlesme FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT p.OdemeMuhasebeFisId FROM dbo.AkreditifOdemePlani p WHERE p.AkreditifId=@id) ORDER BY f.Id",ct,("@id",id));
 // Voucher lines are selected through the same four id sources.
 var lines=await Rows(@"SELECT d.* FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK)
WHERE d.FisId IN(SELECT a.MuhasebeFisId FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdIlkAcilis FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdKesinlesme FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT p.OdemeMuhasebeFisId FROM dbo.AkreditifOdemePlani p WHERE p.AkreditifId=@id) ORDER BY d.Id",ct,("@id",id));
 // A single voucher or line from another company, from a hidden department or with GizliBelge set
 // hides the whole credit from this user.
 if(accounting.Concat(lines).Any(r=>S(r,"SirketKodu")!=Bank.Company||!context.DepartmentVisible(r.GetValueOrDefault("BolumKodu"))||B(r,"GizliBelge")))throw new ErpAccessDeniedException();
 // Adjustment rows tied to the same vouchers are locked and included so that UnpostAccounting's
 // deletion of them is covered by the fingerprint.
 var adjustments=await Rows(@"SELECT t.* FROM dbo.MuhasebeEnflasyonDuzeltmeTakibi t WITH(UPDLOCK,HOLDLOCK)
WHERE t.IlgiliFisId IN(SELECT a.MuhasebeFisId FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdIlkAcilis FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT a.MuhasebeFisIdKesinlesme FROM dbo.Akreditifler a WHERE a.Id=@id
UNION SELECT p.OdemeMuhasebeFisId FROM dbo.AkreditifOdemePlani p WHERE p.AkreditifId=@id) ORDER BY t.Id",ct,("@id",id));
 // Adjustments are checked for company only.
 if(adjustments.Any(r=>S(r,"SirketKodu")!=Bank.Company))throw new ErpAccessDeniedException();
 // The three accounting lists travel as one anonymous object so they are part of the serialized
 // graph and therefore of the version.
 return new Graph(header,plans,banks,customers,[],new{accounting,lines,adjustments});}
/// <summary>
/// Runs in a transaction so the graph, the fingerprint and the labels are read as one consistent
/// snapshot.
/// </summary>
internal async Task<object> Open(string mode,int id,bool copy,CancellationToken ct)=>await Atomic(async()=>{
// The fingerprint is taken before the movement rows are decorated below, so it matches what
// GraphFor returns on the next call; adding fields earlier would make every later Check fail.
var g=await GraphFor(mode,id,ct);var fingerprint=Version(g);var values=Exact(g.Header);
// Derives a display rate for existing guarantees from Tutar and DovizTutari, e.g. 3500 / 100 gives
// "35"; a zero DovizTutari gives 1 to avoid a division by zero.
if(mode=="guarantees"&&id>0)values["DovizKuru"]=(N(g.Header,"DovizTutari")==0?1:N(g.Header,"Tutar")/N(g.Header,"DovizTutari")).ToString(CultureInfo.InvariantCulture);
// Overwrites each movement's Tutar with the card amount and fills text columns; these mutations
// happen after hashing, so they do not affect the version.
if(mode=="guarantees")foreach(var m in g.Movements){m["Tutar"]=m.GetValueOrDefault("CardAmount");m["Banka"]=m.GetValueOrDefault("BankaAdi");
 // Types are looked up for Tur 1 to 8 and States for 1 to 4, both arrays indexed from zero; values
 // out of those ranges show an empty text.
 m["TuruSozel"]=I(m,"Tur") is >=1 and <=8?CollateralRules.Types[I(m,"Tur")-1]:"";m["Durumu"]=I(m,"SonrakiDurumu") is >=1 and <=4?CollateralRules.States[I(m,"SonrakiDurumu")-1]:"";m["OncekiDurumu"]=I(m,"OncekiDurum") is >=1 and <=4?CollateralRules.States[I(m,"OncekiDurum")-1]:"";}
// A copy drops the key and blanks the number so saving it inserts a new card under a fresh number.
if(copy){values.Remove("Id");values["No"]="";}
// Labels take the form "code · name"; the customer reads repeat the access checks against the
// current rows.
var labels=new Dictionary<string,string>();foreach(var f in mode=="guarantees"?new[]{"VerenCariId","VerilenCariId"}:new[]{"CariId"})if(I(g.Header,f)>0){var r=await Customer(I(g.Header,f),false,ct);labels[f]=S(r,"Kodu")+" · "+S(r,"Adi");}
if(I(g.Header,"BankaId")>0){var r=await Account(I(g.Header,"BankaId"),false,ct);labels["BankaId"]=S(r,"HesapKodu")+" · "+S(r,"HesapAdi");}
// The project label is optional: a missing project row simply leaves no label.
if(I(g.Header,"ProjeId")>0){var rows=await Rows("SELECT Kodu,Adi FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(g.Header,"ProjeId")));var row=rows.SingleOrDefault();if(row!=null)labels["ProjeId"]=S(row,"Kodu")+" · "+S(row,"Adi");}
// Currency rows are not company-filtered; the label uses the MerkezBankasıKodu and Aciklama
// columns.
if(I(g.Header,"DovizTuru")>0){var rows=await Rows("SELECT MerkezBankasıKodu,Aciklama FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",I(g.Header,"DovizTuru")));var row=rows.SingleOrDefault();if(row!=null)labels["DovizTuru"]=S(row,"MerkezBankasıKodu")+" · "+S(row,"Aciklama");}
// Token is "UserId:CompanyId". For a copy the version is that of an empty graph, matching GraphFor
// with id 0 during Save, and plan rows get Id 0 so SavePlans inserts them.
return new{Id=copy?0:id,Token=$"{Bank.UserId}:{Bank.CompanyId}",Scope=context.Scope,Version=copy?Version(new Graph([],[],[],[],[])) : fingerprint,Values=values,Labels=labels,
Plans=copy?g.Plans.Select(p=>{var d=Exact(p);d["Id"]=0;return d;}):g.Plans.Select(Exact),Movements=g.Movements.Select(Exact)};});
internal async Task<decimal> Rate(int currency,DateTime date,CancellationToken ct,int days=1){
// Currency 0 or 1 is treated as local, rate 1, without a database lookup.
if(currency<=1)return 1;
// days is passed to the reader and Bind and PrepareAccounting pass 10; a result of zero or less is
// refused with an error instead of being used.
var rate=await ErpCurrencyRateReader.Read(connection,transaction,Bank.Company,currency,date,false,days,timeout,ct);
if(rate.Value<=0)throw new CardRuleException("Satış döviz kuru bulunamadı. ERP döviz kurlarını güncelleyin.");return rate.Value;}
/// <summary>
/// Preview and confirm of one posting stage of a credit: with input null it returns the lines that
/// would be written and a hash, and with input it writes only if that hash still matches. The
/// command built below always has Confirmed set and carries the stage and plan id to
/// PrepareAccounting and WriteAccounting.
/// </summary>
internal Task<object> Posting(int id,int stage,int planId,CollateralPostingSave? input,CancellationToken ct)=>Atomic<object>(async()=>{
// Stage is validated before any data is read.
_=Stage(stage);var g=await GraphFor("credits",id,ct);
if(g.Header.GetValueOrDefault("Tarih") is DateTime date)await GuardDate(date,13,ct);
var command=new CollateralCommand(id,context.Scope,Version(g),true,0,0,null,0m,"","",true,true,stage,planId,false);
var plan=await PrepareAccounting(g,command,ct);
// Reads the two accounts that PrepareAccounting chose; their code, name and Aktif values go into
// the hash so a renamed or deactivated account invalidates the preview.
var accounts=await Rows("SELECT Id,Kod,Adi,Aktif FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Id IN(@debit,@credit) ORDER BY Id",ct,("@debit",plan.Debit),("@credit",plan.Credit));
// Posting flag and number columns are kept out of the hash, case-insensitively, so it does not
// change when only those columns change.
var ignored=new HashSet<string>(["Muhasebelesti","MuhasebeFisId","MuhasebelestiIlkAcilis","MuhasebeFisIdIlkAcilis","MuhasebelestiKesinlesme","MuhasebeFisIdKesinlesme","OdemeMuhasebelesti","OdemeMuhasebeFisId"],StringComparer.OrdinalIgnoreCase);
// Timestamp and rowversion columns of Akreditifler are excluded too, since their value changes on
// every update of the row.
foreach(var f in (await SqlRecordSchema.Read(connection,transaction,"Akreditifler",timeout,ct)).Where(r=>Convert.ToString(r["type"])is "timestamp" or "rowversion"))ignored.Add(Convert.ToString(f["name"])!);
Dictionary<string,object?> Strip(Dictionary<string,object?> r)=>r.Where(p=>!ignored.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
var row=Strip(g.Header);
// PrepareAccounting has already thrown for an unknown plan id, so the Single call here finds
// exactly one row; for stage 4 the type-47 bank movements of that plan are hashed as well.
var selected=stage==4?Strip(g.Plans.Single(p=>I(p,"Id")==planId)):null;var bank=stage==4?g.Banks.Where(b=>I(b,"Turu")==47&&I(b,"HareketBelgeId")==planId).ToArray():Array.Empty<Dictionary<string,object?>>();
// The hash covers the header, selected plan, payment movements, computed posting, accounts and the
// rounding and tri-state settings, so any of them changing between preview and confirm rejects the
// confirm.
var hash=Version(new{Header=row,Plan=selected,Banks=bank,Accounting=plan,Accounts=accounts,Rounding=context.AccountingRound,Method=context.RoundMethod,Column=context.RoundDebit,TriState=context.TriState});
// Preview lines are one debit and one credit for the same amount; currency and foreign amount are
// filled only for stage 4, with the currency at least 1 and the foreign amount equal to the local
// amount when the currency is local, e.g. currency 1 and amount 500 give ForeignAmount 500.
if(input==null)return new{Scope=context.Scope,Version=hash,Token=$"{Bank.UserId}:{Bank.CompanyId}",plan.Description,plan.Amount,Lines=new[]{new{Code=S(accounts.Single(a=>I(a,"Id")==plan.Debit),"Kod"),Debit=plan.Amount,Credit=0m,Currency=stage==4?Math.Max(1,plan.Currency):(int?)null,ForeignAmount=stage==4?(plan.Currency<=1?plan.Amount:plan.Foreign):(decimal?)null},new{Code=S(accounts.Single(a=>I(a,"Id")==plan.Credit),"Kod"),Debit=0m,Credit=plan.Amount,Currency=stage==4?Math.Max(1,plan.Currency):(int?)null,ForeignAmount=stage==4?(plan.Currency<=1?plan.Amount:plan.Foreign):(decimal?)null}}};
// A changed session scope is treated as an access error, while a changed hash asks the user to
// refresh the preview.
if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();if(input.Version!=hash)throw new CardRuleException("Akreditif, ödeme, hesaplar, bölüm veya muhasebe ayarları değişti. Önizlemeyi yenileyin.");
// Writes with the same plan that was hashed, logs on the card and returns the new voucher id to
// the caller.
var fisId=await WriteAccounting(g,command,plan,ct);await Log(id,"Teminat / Akreditif · post-accounting",false,ct);return new{accountingId=fisId};});
/// <summary>
/// Static query that lists credits or plan rows still waiting for a given stage within a date
/// range; it uses no transaction and takes the company explicitly.
/// </summary>
internal static async Task<List<Dictionary<string,object?>>> PostingCandidates(SqlConnection c,string company,int stage,DateOnly from,DateOnly to,int timeout,CancellationToken ct){
// Stages 1 to 3 require the stage flag unset and Durumu other than 3, with Durumu at least 1 for
// stage 1 and at least 2 otherwise; stage 1 filters on Tarih, stages 2 and 3 on BeyannameTarihi or
// Tarih, and stage 3 also needs CariyeAktarildi = 1. Stage 4 lists unposted plan rows with a paid
// amount and a type-47 bank movement dated in the range.
_=Stage(stage);var sql=stage!=4
 ? $"SELECT a.Id,a.No FROM dbo.Akreditifler a WHERE a.SirketKodu=@company AND ISNULL(a.[{Stage(stage).Flag}],0)=0 AND a.Durumu>={(stage==1?1:2)} AND a.Durumu<>3 AND {(stage==1?"a.Tarih>=@from AND a.Tarih<@until":"((a.BeyannameTarihi>=@from AND a.BeyannameTarihi<@until) OR (a.Tarih>=@from AND a.Tarih<@until))")}{(stage==3?" AND a.CariyeAktarildi=1":"")} ORDER BY a.Tarih,a.Id"
 :"SELECT p.Id,a.No FROM dbo.AkreditifOdemePlani p JOIN dbo.Akreditifler a ON a.Id=p.AkreditifId WHERE a.SirketKodu=@company AND ISNULL(p.OdemeMuhasebelesti,0)=0 AND p.OdenenTutar>0 AND EXISTS(SELECT 1 FROM dbo.BankaHareketleri b WHERE b.SirketKodu=@company AND b.HareketModul=7 AND b.Turu=47 AND b.HareketBelgeId=p.Id AND b.Tarih>=@from AND b.Tarih<@until) ORDER BY p.Id";
// The range is half-open: until is midnight after the to date, so every time on the last day is
// included.
return await SqlRowReader.Read(c,null,sql,timeout,ct,("@company",company),("@from",from.ToDateTime(TimeOnly.MinValue)),("@until",to.AddDays(1).ToDateTime(TimeOnly.MinValue)));}
async Task<int> AccountingAccount(string code,CancellationToken ct){
// A blank account code is a setup error, reported before any query.
if(string.IsNullOrWhiteSpace(code))throw new ArgumentException("Muhasebe hesap kodu tanımlanmamış.");
// Only leaf accounts of the company match, via the filter built by
// SqlCardCodeLookup.AccountingLeaf; more than one match makes SingleOrDefault throw.
var rows=await Rows("SELECT a.Id FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.SirketKodu=@company AND a.Kod=@code AND "+SqlCardCodeLookup.AccountingLeaf("a"),ct,("@code",code));
return I(rows.SingleOrDefault()??throw new ArgumentException("Alt muhasebe hesabı bulunamadı: "+code),"Id");}
/// <summary>
/// HesapTuru 1 or 2 uses MuhasebeKoduKredi, 3 uses MuhasebeKoduVisa and any other value
/// MuhasebeKoduNakit; Pay accepts only HesapTuru 0, so the paying side of a payment resolves to
/// MuhasebeKoduNakit.
/// </summary>
static string BankCode(Dictionary<string,object?> b)=>S(b,I(b,"HesapTuru") switch{1 or 2=>"MuhasebeKoduKredi",3=>"MuhasebeKoduVisa",_=>"MuhasebeKoduNakit"});
/// <summary>
/// Computes a posting without writing it: source row, date, currency, rate, local amount, debit and
/// credit account ids and the texts; Posting hashes the result and WriteAccounting consumes it.
/// </summary>
async Task<CollateralPostingPlan> PrepareAccounting(Graph g,CollateralCommand input,CancellationToken ct){
var (_,flag,number)=Stage(input.Stage);var h=g.Header;
// Stage 4 posts a plan row of this credit, the other stages the header; an unknown plan id is an
// access error.
var source=input.Stage==4?g.Plans.SingleOrDefault(p=>I(p,"Id")==input.PlanId)??throw new ErpAccessDeniedException():h;
// Refuses a source already posted, whether the flag is set or a voucher id is stored.
if(B(source,flag)||I(source,number)>0)throw new ArgumentException("Kayıt zaten muhasebeleştirilmiş.");
// The header's bank account and customer are loaded for every stage, since their names appear in
// the texts even when stage 4 uses other accounts.
var bank=await Account(I(h,"BankaId"),false,ct);var customer=await Customer(I(h,"CariId"),false,ct);
// Stage 1 uses the card date, later stages the declaration date falling back to the card date, and
// a missing value falls back to today; stage 4 replaces this with the payment date below.
var date=(input.Stage==1?h.GetValueOrDefault("Tarih"):h.GetValueOrDefault("BeyannameTarihi")??h.GetValueOrDefault("Tarih")) as DateTime? ?? DateTime.Today;
// Currency and foreign amount start from the header; stage 4 overrides both from the plan row.
int currency=I(h,"DovizTuru");decimal foreign=N(h,"DovizTutari");decimal rate,amount;int debit,credit;
if(input.Stage==4){
 // Stage 4 needs a recorded payment first.
 if(N(source,"OdenenTutar")<=0)throw new ArgumentException("Önce ödeme kaydı yapılmalıdır.");
 var moves=g.Banks.Where(b=>I(b,"Turu")==47&&I(b,"HareketBelgeId")==input.PlanId).ToArray();
 // The paying side is the movement without VirmanSatirHareketi, which Pay writes as an Alacak row,
 // falling back to any row with Alacak above zero.
 var from=moves.FirstOrDefault(b=>!B(b,"VirmanSatirHareketi"))??moves.FirstOrDefault(b=>N(b,"Alacak")>0);
 // The receiving side is the transfer row, which Pay writes as a Borc row on the credit's bank
 // account, falling back to any row with Borc above zero.
 var to=moves.FirstOrDefault(b=>B(b,"VirmanSatirHareketi"))??moves.FirstOrDefault(b=>N(b,"Borc")>0);
 if(from==null||to==null)throw new ArgumentException("Ödeme için virman banka hareketleri eksik.");
 // The paying account is credited and the credit's bank account debited, both through their
 // BankCode accounting codes.
 credit=await AccountingAccount(BankCode(await Account(I(from,"BankaId"),false,ct)),ct);
 debit=await AccountingAccount(BankCode(await Account(I(to,"BankaId"),false,ct)),ct);
 // The stored payment rate is used when positive, otherwise 1; a local currency forces rate 1.
 currency=I(source,"DovizTuru");var paidRate=N(source,"OdemeDovizKuru")>0?N(source,"OdemeDovizKuru"):1;
 rate=currency<=1?1:paidRate;foreign=N(source,"OdenenTutar");
 // The local amount is taken from the receiving row's Borc, then the paying row's Alacak, and only
 // then computed, e.g. 1000 paid at 32.5 gives 32500.
 amount=N(to,"Borc")>0?N(to,"Borc"):N(from,"Alacak");if(amount<=0)amount=foreign*paidRate;
 // The payment's own date drives the posting date and the lock checks.
 date=from.GetValueOrDefault("Tarih") as DateTime? ?? to.GetValueOrDefault("Tarih") as DateTime? ?? DateTime.Today;
}else if(input.Stage==3){
 // Stage 3 debits the customer's MuhasebeKodu and credits the bank account's MuhasebeKoduKredi.
 debit=await AccountingAccount(S(customer,"MuhasebeKodu"),ct);credit=await AccountingAccount(S(bank,"MuhasebeKoduKredi"),ct);
 // The rate stored by Bind in CariHesapYansKuru is required for foreign currencies; there is no
 // fallback lookup here.
 rate=currency<=1?1:N(h,"CariHesapYansKuru");if(rate<=0)throw new ArgumentException("Beyanname tarihi kur bilgisi bulunamadı.");
 // Foreign currencies use foreign times rate, e.g. 1000 at 30 gives 30000; local currency uses
 // Tutar, or DovizTutari when Tutar is zero.
 amount=currency>1?foreign*rate:N(h,"Tutar")>0?N(h,"Tutar"):foreign;
}else{
 // Stages 1 and 2 post between the MuhasebeNazimHesap accounts of the customer and of the bank
 // account.
 var customerAccount=await AccountingAccount(S(customer,"MuhasebeNazimHesap"),ct);var bankAccount=await AccountingAccount(S(bank,"MuhasebeNazimHesap"),ct);
 // Stage 1 debits the customer side and credits the bank side; stage 2 swaps them.
 debit=input.Stage==1?customerAccount:bankAccount;credit=input.Stage==1?bankAccount:customerAccount;
 // Stage 1 reads OnayDovizKuru and stage 2 CariHesapYansKuru; a missing rate is looked up for the
 // posting date with a window of 10 days.
 rate=currency<=1?1:N(h,input.Stage==1?"OnayDovizKuru":"CariHesapYansKuru");if(rate<=0)rate=await Rate(currency,date,ct,10);
 // Tutar wins when positive; otherwise the amount is foreign times rate.
 amount=N(h,"Tutar");if(amount<=0)amount=foreign*rate;}
// A zero or negative result from any branch stops the posting.
if(amount<=0)throw new ArgumentException("Muhasebeleştirme tutarı hesaplanamadı.");
// The date must be open in module 13 and in module 11, the module under which the voucher itself
// is numbered and logged.
await GuardDate(date,13,ct);await GuardDate(date,11,ct);
var title=input.Stage switch{1=>"Akreditif Açılış",2=>"Akreditif Kesinleşme",3=>"Akreditif Beyanname Bağlama",_=>"Akreditif Ödeme"};
var no=S(h,"No");var customerName=S(customer,"Adi");var bankName=S(bank,"HesapAdi");var note=S(source,"Aciklama");
var text=input.Stage switch{1=>no+" Akreditif Açılışı "+customerName+" "+bankName,2=>no+" Akreditif Kesinleşme "+customerName+" "+bankName,3=>no+" Akreditif Beyanname Bağlama Kredi Alımı "+customerName,_=>""};
// Stage 4 text reads e.g. "A-7,Akreditif Ödeme,note,Taksit No:3"; the other stages join number,
// title, note and the stage text with commas.
var description=input.Stage==4?no+",Akreditif Ödeme,"+note+",Taksit No:"+I(source,"TaksitNo"):no+","+title+","+note+","+text;
// SourceId is the plan id for stage 4 and the credit id otherwise; both texts are cut to 500
// characters.
return new CollateralPostingPlan(input.Stage,input.Stage==4?input.PlanId:input.Id,date,currency,rate,foreign,amount,debit,credit,title,description.Length>500?description[..500]:description,note.Length>500?note[..500]:note);}
async Task<int> WriteAccounting(Graph g,CollateralCommand input,CollateralPostingPlan plan,CancellationToken ct){
// Guards against a plan computed for another stage or source being written to this one.
if(plan.Stage!=input.Stage||plan.SourceId!=(input.Stage==4?input.PlanId:input.Id))throw new ArgumentException("Akreditif muhasebe planı kaynakla uyuşmuyor.");
var (table,flag,number)=Stage(input.Stage);var header=g.Header;var selectedRow=input.Stage==4?g.Plans.Single(p=>I(p,"Id")==input.PlanId):header;
var date=plan.Date;var currency=plan.Currency;var rate=plan.Rate;var foreign=plan.Foreign;var amount=plan.Amount;int debit=plan.Debit;int credit=plan.Credit;var title=plan.Title;
// Numbering definitions for module 11, type 1 in the session department; the first one with a
// non-empty preview supplies the voucher number.
var defs=await ErpNumbering.Read(connection,transaction,new ErpNumberScope(Bank.Company,Bank.UserId,context.Department,11,1),ct,true);
var no=defs.FirstOrDefault(n=>n.Preview!="")??throw new CardRuleException("Muhasebe fişi numara şablonu tanımlayın.");
// The previewed number must not already be used by a type-1 voucher in the company;
// UPDLOCK,HOLDLOCK keeps that number range locked until commit.
if((await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no",ct,("@no",no.Preview))).Count>0)throw new ArgumentException("Muhasebe fişi numarası kullanılıyor.");
// The number is consumed inside the same transaction, so a failure later in this method rolls the
// consumption back as well.
await ErpNumbering.Consume(connection,transaction,new ErpNumberScope(Bank.Company,Bank.UserId,context.Department,11,1),no.Mode,no.Id,no.Preview,ct);
var user=Bank.UserName+" · Web App";var now=DateTime.Now;var description=plan.Description;
// Voucher header: the original-document audit columns are copied from the credit header with
// fallbacks to the current user and time; KaynakTuru 13 is what UnpostAccounting later requires
// before deleting.
var fis=await Write("MuhasebeFisleri","Id",0,new(){["No"]=no.Preview,["Turu"]=(short)1,["SirketKodu"]=Bank.Company,["BolumKodu"]=context.Department,["Tarih"]=date,
["Aciklama"]=description,["Aciklama2"]=plan.SourceDescription,["Aciklama3"]=title,["Aciklama4"]=S(header,"No"),["Aciklama5"]=S(header,"Ozelkod"),["FormBaBs"]=false,
["GizliBelge"]=context.TriState?null:false,["Kaydeden"]=user,["KayitTarihi"]=now,["EkleyenKullaniciId"]=Bank.UserId,["EkleyenKullaniciAdiSoyadi"]=user,["EklemeZamani"]=now,
["AsilBelgeKaydedenKullanici"]=header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??user,["AsilBelgeKayitTarihi"]=header.GetValueOrDefault("EklemeZamani")??now,
["AsilBelgeDuzeltenKullanici"]=header.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi")??header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"),
["AsilBelgeDuzeltmeTarihi"]=header.GetValueOrDefault("DuzeltmeZamani")??header.GetValueOrDefault("EklemeZamani"),
["BelgeNo"]="",["DefterCekildi"]=false,["Durumu"]=(short)0,["KaynakTuru"]=13,["Ozelkod"]="",["YevmiyeNo"]=-1,["Tutar"]=amount},ct);
// Writes the debit line first and then the credit line, each naming the other account in
// KarsiHesap; KaynakBelgeReferans and KaynakBelgeTuru 13 tie the lines to the source row and are
// checked on unposting, and only stage 4 lines carry currency fields.
foreach(var debitLine in new[]{true,false}){var l=new Dictionary<string,object?>{["FisId"]=fis,["HesapId"]=debitLine?debit:credit,["KarsiHesap"]=debitLine?credit:debit,
["Borc"]=debitLine?amount:0m,["Alacak"]=debitLine?0m:amount,["Tutar"]=amount,["GirisCikisKodu"]=(short)(debitLine?-1:1),["Aciklama"]=description,["Durumu"]=(short)0,
["BolumKodu"]=context.Department,["GizliBelge"]=context.TriState?null:false,["KayitTarihi"]=now,["KaynakBelgeReferans"]=input.Stage==4?input.PlanId:input.Id,["KaynakBelgeTuru"]=13,
["KayıtEden"]=user,["SirketKodu"]=Bank.Company,["Tarih"]=date,["Turu"]=(short)1};if(input.Stage==4){l["DovizTuru"]=(short)Math.Max(1,currency);l["DovizKuru"]=rate;l["DovizTutari"]=currency<=1?amount:foreign;}await Write("MuhasebeFisDetaylari","Id",0,l,ct);}
// Rounding runs only when enabled, with method 1 and a non-empty RoundDebit setting; each stored
// line is re-read and its Borc and Alacak rewritten through BalancedAccountingAmount.
if(context.AccountingRound&&context.RoundMethod==1&&context.RoundDebit!=""){
 foreach(var line in await Rows("SELECT Id,Borc,Alacak FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",fis)))
 await Write("MuhasebeFisDetaylari","Id",I(line,"Id"),new(){["Borc"]=CompanyCreditCardRules.BalancedAccountingAmount(N(line,"Borc"),true,1,context.RoundDebit),["Alacak"]=CompanyCreditCardRules.BalancedAccountingAmount(N(line,"Alacak"),true,1,context.RoundDebit)},ct);
}
// The balance is re-read from the stored lines after any rounding, so it reflects what was
// actually written.
var totals=await Rows("SELECT SUM(Borc)-SUM(Alacak) Difference FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id",ct,("@id",fis));
// Any difference throws, which rolls back the whole transaction including the voucher, its lines
// and the number consumption.
if(N(totals.Single(),"Difference")!=0)throw new CardRuleException("Muhasebe kaydı dengeli değil; işlem geri alındı.");
// Marks the source row posted and stores the new voucher id in the stage's number column, which is
// what UnpostAccounting and the duplicate-posting check read.
await Write(table,"Id",input.Stage==4?input.PlanId:input.Id,new(){[flag]=true,[number]=fis},ct);
// The voucher gets its own log entry under module 11 with its id, separate from the card log.
await ErpBusinessLog.Write(connection,transaction,timeout,Bank.Company,Bank.UserId,Bank.UserName,11,1,fis,title,true,ct);
return fis;}
/// <summary>
/// Command path: prepares and writes in one step, relying on Check against the graph version
/// instead of a preview hash.
/// </summary>
private async Task PostAccounting(Graph g,CollateralCommand input,CancellationToken ct){var plan=await PrepareAccounting(g,input,ct);await WriteAccounting(g,input,plan,ct);}
/// <summary>
/// Deletes the voucher of one stage after proving it belongs only to this source and is not
/// referenced anywhere else.
/// </summary>
async Task UnpostAccounting(Graph g,CollateralCommand input,CancellationToken ct){
var (table,flag,number)=Stage(input.Stage);var selected=input.Stage==4?g.Plans.SingleOrDefault(p=>I(p,"Id")==input.PlanId)??throw new ErpAccessDeniedException():g.Header;
// The voucher id comes from the stage's number column of the plan row or header; zero means
// nothing to remove.
var id=I(selected,number);if(id<=0)throw new ArgumentException("İlgili muhasebe fişi bulunamadı.");
var rows=await Rows("SELECT * FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));
var fis=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
// The voucher must be visible to the user and not hidden, and its date must be open in module 11.
if(!context.DepartmentVisible(fis.GetValueOrDefault("BolumKodu"))||B(fis,"GizliBelge"))throw new ErpAccessDeniedException();await GuardDate((DateTime)fis["Tarih"],11,ct);
// Vouchers already transferred to the ledger (DefterCekildi) or created from another source type
// are refused.
if(B(fis,"DefterCekildi")||I(fis,"KaynakTuru")!=13)throw new CardRuleException("Muhasebe fişinin defter/durum/kaynak bağlantısı silmeye uygun değil.");
var lines=await Rows("SELECT * FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",id));
// Every line must be in this company, visible, not hidden and point back to this exact source with
// type 13.
if(lines.Any(r=>S(r,"SirketKodu")!=Bank.Company||!context.DepartmentVisible(r.GetValueOrDefault("BolumKodu"))||B(r,"GizliBelge")||
 I(r,"KaynakBelgeReferans")!=(input.Stage==4?input.PlanId:input.Id)||I(r,"KaynakBelgeTuru")!=13))throw new ErpAccessDeniedException();
// No other table may reference the voucher, except its own lines, adjustment rows and the stage
// table's number column.
await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"MuhasebeFisleri","Id",id,new[]{"MuhasebeFisId","MuhasebeFisIdIlkAcilis","MuhasebeFisIdKesinlesme","OdemeMuhasebeFisId","IlgiliFisId"},
 (s,t,k)=>s=="dbo"&&((t=="MuhasebeFisDetaylari"&&k=="FisId")||(t=="MuhasebeEnflasyonDuzeltmeTakibi"&&k=="IlgiliFisId")||(t==table&&k==number)),ct);
// Exactly one row of the stage table may hold this voucher id, and it must be the source itself; a
// shared voucher is refused.
var child=await Rows($"SELECT Id FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE [{number}]=@id",ct,("@id",id));
if(child.Count!=1||I(child[0],"Id")!=(input.Stage==4?input.PlanId:input.Id))throw new CardRuleException("Muhasebe fişi başka kayda da bağlı.");
// The predicate allows no exceptions, so any reference to a line through a MuhasebeFisDetayId
// column blocks the deletion.
foreach(var line in lines)await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"MuhasebeFisDetaylari","Id",I(line,"Id"),new[]{"MuhasebeFisDetayId"},(_,_,_)=>false,ct);
// Adjustment rows must be in the company and unreferenced before they are removed.
foreach(var adjustment in await Rows("SELECT * FROM dbo.MuhasebeEnflasyonDuzeltmeTakibi WITH(UPDLOCK,HOLDLOCK) WHERE IlgiliFisId=@id",ct,("@id",id))){if(S(adjustment,"SirketKodu")!=Bank.Company)throw new ErpAccessDeniedException();
 await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"MuhasebeEnflasyonDuzeltmeTakibi","Id",I(adjustment,"Id"),[],(_,_,_)=>false,ct);}
// Children are deleted before the voucher: adjustments, then lines, then the header.
await Exec("DELETE dbo.MuhasebeEnflasyonDuzeltmeTakibi WHERE IlgiliFisId=@id AND SirketKodu=@company; DELETE dbo.MuhasebeFisDetaylari WHERE FisId=@id; DELETE dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));
// Clears the posted flag and sets the number column back to 0 on the source.
await Write(table,"Id",input.Stage==4?input.PlanId:input.Id,new(){[flag]=false,[number]=0},ct);
// The deletion log keeps date, number, type, amount and description of the removed voucher, read
// before the delete.
await ErpBusinessLog.Write(connection,transaction,timeout,Bank.Company,Bank.UserId,Bank.UserName,11,1,id,"Akreditif muhasebe fişi silindi",false,ct,true,details:$"Tarih: {(DateTime)fis["Tarih"]:dd.MM.yyyy}; No: {S(fis,"No")}; Tür: {I(fis,"Turu")}; Tutar: {N(fis,"Tutar"):N2} TL; Açıklama: {S(fis,"Aciklama")}");}
/// <summary>
/// Single entry point for state changes, deletions, payments, binding and (un)posting; all run in
/// one transaction after the version check, and the credit id is expected in input.Id.
/// </summary>
internal async Task<int> Command(string mode,string action,CollateralCommand input,CancellationToken ct)=>await Atomic(async()=>{
if(!input.Confirmed||input.Id<=0)throw new ArgumentException("İşlem onayı ve kayıt seçimi gerekli.");
// Every mode other than guarantees loads the credit graph, so the plans screen also works on the
// credit identified by input.Id.
var area=mode=="guarantees"?mode:"credits";var g=await GraphFor(area,input.Id,ct);Check(input.Scope,input.Version,g);
// The card's own date (Baslangic for guarantees, Tarih for credits) must be open in module 13
// before any action.
if(g.Header.GetValueOrDefault(area=="guarantees"?"Baslangic":"Tarih") is DateTime date)await GuardDate(date,13,ct);
switch(action){
 case "approve":case "unapprove":case "cancel":
  if(mode!="credits")throw new ArgumentException("Durum işlemi akreditif ekranından yapılmalıdır.");
  // ChangeState returns the new numeric state; CreditStates supplies the matching text stored in
  // DurumuYazi.
  var state=CollateralRules.ChangeState(I(g.Header,"Durumu"),action);
  await Write("Akreditifler","Id",input.Id,new(){["Durumu"]=(short)state,["DurumuYazi"]=CollateralRules.CreditStates[state]},ct);break;
 case "delete":
  if(mode is not("guarantees"or"credits"))throw new ArgumentException("Kart silme ekranı geçersiz.");await Delete(area,g,input,ct);break;
 case "pay":await Pay(g,input,ct);break;
 case "delete-payment":if(mode!="plans")throw new ArgumentException("Ödeme planları ekranını kullanın.");await DeletePayment(g,input,ct);break;
 case "bind":if(mode!="credits")throw new ArgumentException("Akreditif ekranını kullanın.");await Bind(g,input,ct);break;
 case "unbind":if(mode!="credits")throw new ArgumentException("Akreditif ekranını kullanın.");await Unbind(g,ct);break;
 case "post-accounting":
  // Stage 4 may be posted only from the plans screen and stages 1 to 3 only from the credits
  // screen.
  if(mode is not("credits"or"plans")||(mode=="credits"&&input.Stage==4)||(mode=="plans"&&input.Stage!=4))throw new ArgumentException("Muhasebe aşaması ekranla uyuşmuyor.");await PostAccounting(g,input,ct);break;
 case "unpost-accounting":
  if(mode is not("credits"or"plans")||(mode=="credits"&&input.Stage==4)||(mode=="plans"&&input.Stage!=4))throw new ArgumentException("Muhasebe aşaması ekranla uyuşmuyor.");await UnpostAccounting(g,input,ct);break;
 default:throw new ArgumentException("Teminat komutu geçersiz.");}
// Delete writes its own log with details, so the generic action log is skipped for it.
if(action!="delete")await Log(input.Id,"Teminat / Akreditif · "+action,false,ct);
return input.Id;});
/// <summary>
/// Removes a card after ensuring it has no dependent rows, optionally unposting the credit first.
/// </summary>
async Task Delete(string mode,Graph g,CollateralCommand input,CancellationToken ct){
// Guarantees with movements and credits with plan rows cannot be deleted.
if(mode=="guarantees"&&g.Movements.Count>0)throw new ArgumentException("Hareket görmüş teminat kartı silinemez.");
if(mode=="credits"&&g.Plans.Count>0)throw new ArgumentException("Ödeme planı içeren akreditif silinemez.");
// A posted credit needs the separate RemoveAccounting confirmation.
if(mode=="credits"&&Posted(g.Header)){
 if(!input.RemoveAccounting)throw new CardRuleException("Bağlı muhasebe fişlerini silmek için ayrıca onay gereklidir.");
 // Stages are unposted in reverse order 3, 2, 1, and the in-memory header is updated after each so
 // later checks see the cleared columns.
 foreach(var stage in new[]{3,2,1})if(B(g.Header,Stage(stage).Flag)||I(g.Header,Stage(stage).Number)>0){
  await UnpostAccounting(g,input with{Stage=stage},ct);g.Header[Stage(stage).Flag]=false;g.Header[Stage(stage).Number]=0;}}
var table=mode=="guarantees"?"Teminatlar":"Akreditifler";
// With no allowed exceptions, any reference to the card from another table blocks its deletion.
await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,table,"Id",input.Id,[],(_,_,_)=>false,ct);
// For a guarantee the logged customer is VerenCariId when TeminatSekli is 1 and VerilenCariId
// otherwise; for a credit it is CariId.
var header=g.Header;int cari=mode=="guarantees"?I(header,"TeminatSekli")==1?I(header,"VerenCariId"):I(header,"VerilenCariId"):I(header,"CariId");
var customer=cari>0?await Customer(cari,false,ct):new Dictionary<string,object?>();
var account=I(header,"BankaId")>0?await Account(I(header,"BankaId"),false,ct):new Dictionary<string,object?>();
// The log details are collected before the row is deleted, with empty dictionaries when no
// customer or account is linked.
var details=ErpBusinessLog.Fields(("No",S(header,"No")),("Tür",mode=="guarantees"?"Teminat":"Akreditif"),
 ("Tarih",header.GetValueOrDefault(mode=="guarantees"?"Baslangic":"Tarih")),("Tutar (TL)",N(header,"Tutar")),
 ("Borçlu",S(header,"BorcluAdi")),("Cari",ErpBusinessLog.RecordName(S(customer,"Kodu"),S(customer,"Adi"))),
 ("Banka Hesabı",ErpBusinessLog.RecordName(S(account,"HesapKodu"),S(account,"HesapAdi"))),("Açıklama",S(header,"Aciklama")));
// The delete repeats the company filter even though the header was already loaded for this
// company.
await Exec($"DELETE dbo.{table} WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id));
await Log(input.Id,mode=="guarantees"?"Teminat kartı silindi":"Akreditif kartı silindi",false,ct,true,details);}
/// <summary>
/// Builds one BankaHareketleri row: direction below zero fills Borc, above zero fills Alacak, and
/// Tutar holds the local amount from CollateralRules.LocalAmount using the currency in h; reverse
/// marks the transfer row and other is stored as GirisBankaId.
/// </summary>
Dictionary<string,object?> BankValues(Dictionary<string,object?> h,int reference,int type,int bank,int direction,decimal foreign,decimal rate,DateTime date,string no,string description,bool reverse=false,int other=0)=>new(){
["SirketKodu"]=Bank.Company,["BolumKodu"]=context.Department,["BankaId"]=bank,["BankaFisId"]=0,["CariId"]=I(h,"CariId"),["KasaId"]=0,["HareketModul"]=(short)7,
["HareketBelgeId"]=reference,["Turu"]=(short)type,["GirisCikisKodu"]=(short)direction,["Borc"]=direction<0?CollateralRules.LocalAmount(foreign,rate,I(h,"DovizTuru")):0m,
["Alacak"]=direction>0?CollateralRules.LocalAmount(foreign,rate,I(h,"DovizTuru")):0m,["Tutar"]=CollateralRules.LocalAmount(foreign,rate,I(h,"DovizTuru")),
["DovizTuru"]=(short)I(h,"DovizTuru"),["DovizKuru"]=rate,["DovizTutar"]=foreign,["Komisyon"]=0m,["CariHesapNo"]="",["CariIban"]="",["Tarih"]=date,["KayitTarihi"]=DateTime.Now,
["No"]=no,["Aciklama"]=description,["PlasiyerId"]=0,["ProjeId"]=I(h,"ProjeId"),["VirmanSatirHareketi"]=reverse,["GirisBankaId"]=other};
/// <summary>
/// Records payment of one installment as a transfer between two bank movements and marks the plan
/// row paid.
/// </summary>
async Task Pay(Graph g,CollateralCommand input,CancellationToken ct){
var plan=g.Plans.SingleOrDefault(p=>I(p,"Id")==input.PlanId)??throw new ErpAccessDeniedException();
// A plan row counts as paid if it has a paid amount, a stored movement id or any type-47 movement;
// all three must be clear.
if(N(plan,"OdenenTutar")!=0||I(plan,"OdemeBankaHareketId")>0||g.Banks.Any(b=>I(b,"Turu")==47&&I(b,"HareketBelgeId")==input.PlanId))throw new CardRuleException("Taksidin ödeme kaydı var; yeniden ödeme için önce mevcut ödemeyi geri alın.");
// The paying account must be active and of HesapTuru 0, which Lookup also enforces in payment
// mode.
var h=g.Header;var account=await Account(input.BankId,true,ct);if(I(account,"HesapTuru")!=0)throw new ArgumentException("Sadece ticari hesap seçilebilir.");
var target=await Account(I(h,"BankaId"),false,ct);
// The plan's currency wins; a missing one falls back to the header's, with a minimum of 1.
int currency=I(plan,"DovizTuru");if(currency<=0)currency=Math.Max(1,I(h,"DovizTuru"));
// An account currency of 0 counts as 1 and must equal the payment currency.
if((I(account,"DovizTuru")<=0?1:I(account,"DovizTuru"))!=currency)throw new ArgumentException("Banka hesabı döviz türü ile ödeme planı döviz türü aynı olmalıdır.");
// The payment date must be open in module 13 and in module 7.
var date=input.Date??DateTime.Today;await GuardDate(date,13,ct);await GuardDate(date,7,ct);
// A zero rate is refused before the currency test, even for local currency, where the rate is then
// forced to 1; the amount is always the full installment, and h is copied with DovizTuru replaced
// so BankValues uses the plan currency.
if(input.Rate==0)throw new ArgumentException("Kur sıfır olamaz.");decimal rate=currency==1?1:input.Rate;decimal foreign=N(plan,"TaksitTutari");var values=new Dictionary<string,object?>(h){["DovizTuru"]=currency};
// The paying account's row uses direction 1 (Alacak) and records the credit's bank account as
// GirisBankaId; its id is stored on the plan.
var movement=await Write("BankaHareketleri","ID",0,BankValues(values,input.PlanId,47,input.BankId,1,foreign,rate,date,input.Number,input.Description,other:I(target,"ID")),ct);
// The credit's bank account gets the mirror row with direction -1 (Borc), marked as the transfer
// row, pointing back at the paying account.
await Write("BankaHareketleri","ID",0,BankValues(values,input.PlanId,47,I(target,"ID"),-1,foreign,rate,date,input.Number,input.Description,true,input.BankId),ct);
await Write("AkreditifOdemePlani","Id",input.PlanId,new(){["OdenenTutar"]=foreign,["OdemeBankaHareketId"]=movement,["OdemeDovizKuru"]=rate},ct);}
/// <summary>
/// A bank movement may be deleted only if its date is open in module 7, it is not posted, and
/// nothing references it except the owner table's BankaHareketId or OdemeBankaHareketId columns.
/// </summary>
async Task GuardBankDelete(Dictionary<string,object?> b,string owner,int id,CancellationToken ct){
await GuardDate((DateTime)b["Tarih"],7,ct);if(B(b,"Muhasebelesti")||I(b,"MuhasebeFisId")>0)throw new CardRuleException("Banka hareketinin muhasebe bağlantısını önce çözün.");
await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"BankaHareketleri","ID",I(b,"ID"),new[]{"BankaHareketId","OdemeBankaHareketId","EslenenBankaHareketId"},(s,t,k)=>s=="dbo"&&t==owner&&(k=="BankaHareketId"||k=="OdemeBankaHareketId"),ct);}
/// <summary>
/// Reverses Pay, unposting the payment voucher first when the user confirmed that separately.
/// </summary>
async Task DeletePayment(Graph g,CollateralCommand input,CancellationToken ct){
var plan=g.Plans.SingleOrDefault(p=>I(p,"Id")==input.PlanId)??throw new ErpAccessDeniedException();
if(B(plan,"OdemeMuhasebelesti")||I(plan,"OdemeMuhasebeFisId")>0){
 if(!input.RemoveAccounting)throw new CardRuleException("Ödeme muhasebe fişini silmek için ayrıca onay gereklidir.");
 // The in-memory plan row is updated after unposting so the rest of this method sees it as
 // unposted.
 await UnpostAccounting(g,input with{Stage=4},ct);plan["OdemeMuhasebelesti"]=false;plan["OdemeMuhasebeFisId"]=0;}
// All movements are checked before any is deleted.
var banks=g.Banks.Where(b=>I(b,"Turu")==47&&I(b,"HareketBelgeId")==input.PlanId).ToArray();foreach(var b in banks)await GuardBankDelete(b,"AkreditifOdemePlani",input.PlanId,ct);
foreach(var b in banks)await Exec("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(b,"ID")));
// Resets every payment column of the plan row in one update.
await Write("AkreditifOdemePlani","Id",input.PlanId,new(){["OdenenTutar"]=0m,["OdemeBankaHareketId"]=0,["OdemeDovizKuru"]=0m,["OdemeMuhasebelesti"]=false,["OdemeMuhasebeFisId"]=0},ct);
// The plan dictionary still holds the values read before the reset, so the log shows the amount
// that was paid; the local total sums Alacak, which only the paying row carries.
await Log(input.PlanId,"Akreditif ödemesi silindi",false,ct,true,$"Akreditif No: {S(g.Header,"No")}; Taksit: {I(plan,"TaksitNo")}; Vade: {plan.GetValueOrDefault("Vade"):dd.MM.yyyy}; Ödenen: {N(plan,"OdenenTutar"):N2}; TL karşılığı: {banks.Sum(b=>N(b,"Alacak")):N2} TL; Banka: {S(g.Header,"Banka")}; Açıklama: {S(plan,"Aciklama")}");}
/// <summary>
/// Links an approved credit to an open import record of the same customer and optionally writes
/// customer and bank opening movements at the import date.
/// </summary>
async Task Bind(Graph g,CollateralCommand input,CancellationToken ct){
var h=g.Header;if(I(h,"Durumu")!=1)throw new ArgumentException("Akreditif onaylanmış olmalıdır.");
// The import must belong to the company and the credit's customer and not be closed; a missing
// match is an access error.
var rows=await Rows("SELECT * FROM dbo.DisTicaretIthalatFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND CariHesapId=@customer AND ISNULL(Kapandi,0)=0",ct,("@id",input.ImportId),("@customer",I(h,"CariId")));
var import=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!context.DepartmentVisible(import.GetValueOrDefault("BolumKodu")))throw new ErpAccessDeniedException();
var date=import.GetValueOrDefault("Tarih") as DateTime? ?? DateTime.Today;
// The declaration date may not be before the credit date, compared by day.
if(date.Date<(h.GetValueOrDefault("Tarih")as DateTime? ?? DateTime.Today).Date)throw new ArgumentException("Beyanname tarihi akreditif tarihinden önce olamaz.");
// Module 13 is always checked; module 7 and module 2 are checked only when bank or customer
// openings will be written.
await GuardDate(date,13,ct);if(input.BankOpening)await GuardDate(date,7,ct);if(input.CustomerOpening)await GuardDate(date,2,ct);
// Openings may exist only once, so an existing customer movement or type-44 bank movement must be
// removed with Unbind first.
if(g.Customers.Count>0||g.Banks.Any(b=>I(b,"Turu")==44))throw new CardRuleException("Mevcut açılış hareketleri var. Önce beyanname bağlantısını geri alın.");
// One rate, looked up for the import date with a 10-day window, is used for every movement and
// stored on the header for later postings.
int currency=I(h,"DovizTuru");decimal rate=await Rate(currency,date,ct,10);int lastBank=0;
// One customer debit per plan row with both open-amount columns equal to the local amount; with no
// plan rows no customer movement is written.
if(input.CustomerOpening){await Customer(I(h,"CariId"),false,ct);foreach(var p in g.Plans){decimal foreign=N(p,"TaksitTutari");decimal local=CollateralRules.LocalAmount(foreign,rate,currency);
 await Write("CariHareketleri","ID",0,new(){["SirketKodu"]=Bank.Company,["BolumKodu"]=context.Department,["CariId"]=I(h,"CariId"),["HareketModul"]=(short)7,["HareketBelgeId"]=I(h,"Id"),
 ["Turu"]=(short)44,["Tarih"]=date,["Vade"]=date,["GirisCikisKodu"]=(short)-1,["Borc"]=local,["Alacak"]=0m,["Tutar"]=local,["AcikTutar"]=local,["AcikTutarOzelHesap"]=local,
 ["DovizTuru"]=(short)currency,["DovizKuru"]=rate,["DovizTutar"]=foreign,["BelgeNo"]=S(import,"No"),["BelgeOzelKodu"]=S(h,"Ozelkod"),["No"]=S(h,"No"),["Aciklama"]="Akreditif Ödemesi",
 ["PlasiyerId"]=0,["KayitTarihi"]=DateTime.Now,["AmbarId"]=-1,["ProjeId"]=I(h,"ProjeId"),["KaydedenKullanici"]=Bank.UserName+" · Web App",["RaporlamaDovizTuru"]=(short)currency,["RaporlamaDovizKuru"]=rate,["RaporlamaDovizTutar"]=foreign},ct);}}
// One bank movement per plan row, or a single one for the header's DovizTutari when there are no
// plans; lastBank keeps the id of the last row written.
if(input.BankOpening){await Account(I(h,"BankaId"),false,ct);foreach(var foreign in g.Plans.Count==0?new[]{N(h,"DovizTutari")}:g.Plans.Select(p=>N(p,"TaksitTutari")))
 lastBank=await Write("BankaHareketleri","ID",0,BankValues(h,I(h,"Id"),44,I(h,"BankaId"),1,foreign,rate,date,S(h,"No"),"Akreditif Kredi Açılışı"),ct);}
// Durumu 2 marks the credit as bound; CariHesapYansKuru stores the rate that stages 2 and 3 read.
await Write("Akreditifler","Id",I(h,"Id"),new(){["IthalatId"]=input.ImportId,["BeyannameTarihi"]=date,["CariHesapYansKuru"]=rate,["CariyeAktarildi"]=input.CustomerOpening,
["BankaAcilisiYapildi"]=input.BankOpening,["BankaHareketId"]=lastBank,["Durumu"]=(short)2,["DurumuYazi"]="Beyanname Bağlandı Açıldı"},ct);}
/// <summary>
/// Reverses Bind: refuses while stage 3 is posted, checks every opening movement, then deletes them
/// and clears the binding columns.
/// </summary>
async Task Unbind(Graph g,CancellationToken ct){
if(B(g.Header,"Muhasebelesti"))throw new CardRuleException("Önce beyanname muhasebe fişini silin.");
foreach(var c in g.Customers){await GuardDate((DateTime)c["Tarih"],2,ct);
 // A customer movement must still be fully open (Borc equal to both open amounts) and unposted,
 // otherwise some closing or posting still depends on it.
 if(N(c,"Borc")!=N(c,"AcikTutar")||N(c,"Borc")!=N(c,"AcikTutarOzelHesap")||B(c,"Muhasebelesti")||I(c,"MuhasebeFisId")>0)throw new CardRuleException("Cari hareketin kapatma/muhasebe bağlantısını çözün.");
 // No exceptions are allowed, so any reference to the customer movement blocks the unbind.
 await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"CariHareketleri","ID",I(c,"ID"),new[]{"CariHareketId","CariHareketBorcId","CariHareketAlacakId","KarsiIslemCariHareketId"},(_,_,_)=>false,ct);}
foreach(var b in g.Banks.Where(b=>I(b,"Turu")==44))await GuardBankDelete(b,"Akreditifler",I(g.Header,"Id"),ct);
// Deletions start only after every customer and bank movement has passed its checks.
foreach(var c in g.Customers)await Exec("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(c,"ID")));
foreach(var b in g.Banks.Where(b=>I(b,"Turu")==44))await Exec("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(b,"ID")));
// Binding columns are set to null and Durumu returns to 1.
await Write("Akreditifler","Id",I(g.Header,"Id"),new(){["IthalatId"]=null,["BeyannameTarihi"]=null,["CariHesapYansKuru"]=null,["CariyeAktarildi"]=null,["BankaAcilisiYapildi"]=null,
["BankaHareketId"]=null,["Durumu"]=(short)1,["DurumuYazi"]="Onaylandı Beyanname Geri Alındı"},ct);}
/// <summary>
/// Converts client strings into typed values by the field list of the screen; a key not in that
/// list is refused.
/// </summary>
static Dictionary<string,object?> Parse(string mode,Dictionary<string,string> input){
 var fields=CollateralFields.For(mode);var result=new Dictionary<string,object?>();
 // Decimals accept only a sign and a decimal point in invariant form, so "-12.5" parses and
 // "1,000.5" is refused.
 foreach(var(key,value)in input){var f=fields.SingleOrDefault(x=>x.Field==key)??throw new ArgumentException("Düzenlenemeyen alan: "+key);result[key]=f.Kind switch{
  "decimal"=>decimal.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d)?d:throw new ArgumentException(f.Title+" geçersiz."),
  "int" or "select" or "lookup"=>int.TryParse(value,out var i)?i:throw new ArgumentException(f.Title+" geçersiz."),
  "date"=>string.IsNullOrEmpty(value)?null:DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)&&d>=new DateTime(1753,1,1)&&d.Year<9999?d:throw new ArgumentException(f.Title+" geçersiz."),
  "bool"=>bool.TryParse(value,out var b)?b:throw new ArgumentException(f.Title+" geçersiz."),
  "image"=>string.IsNullOrEmpty(value)?null:ReadImage(value),_=>value??""};}return result;}
/// <summary>
/// Limits the Base64 text to 12,000,000 characters before decoding, then limits the decoded image
/// to 8,000,000 bytes.
/// </summary>
static byte[] ReadImage(string value){if(value.Length>12_000_000)throw new ArgumentException("Resim en fazla 8 MB olabilir.");
// The decoded bytes must start with one of two fixed signatures, the eight-byte one or the
// three-byte one, otherwise the PNG or JPEG message is raised; invalid Base64 makes
// Convert.FromBase64String throw.
var bytes=Convert.FromBase64String(value);if(bytes.Length>8_000_000||!((bytes.Length>8&&bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))||
 (bytes.Length>3&&bytes[0]==255&&bytes[1]==216&&bytes[2]==255)))throw new ArgumentException("PNG veya JPEG resim seçin.");return bytes;}
/// <summary>
/// True when any of the stage 1 to 3 flags of a credit header is set; stage 4 flags live on plan
/// rows and are not considered here.
/// </summary>
static bool Posted(Dictionary<string,object?> h)=>new[]{"Muhasebelesti","MuhasebelestiIlkAcilis","MuhasebelestiKesinlesme"}.Any(k=>B(h,k));
/// <summary>
/// Inserts (Id 0) or updates a card and its plan rows in one transaction after the version check.
/// </summary>
internal async Task<int> Save(string mode,CollateralSave input,CancellationToken ct)=>await Atomic(async()=>{
 if(input.Id<0||input.Values==null||input.Plans==null)throw new ArgumentException("Kayıt bilgisi geçersiz.");
 var g=await GraphFor(mode,input.Id,ct);Check(input.Scope,input.Version,g);
 if(mode=="credits"&&Posted(g.Header))throw new CardRuleException("Muhasebe bağlantısı olan akreditif düzenlenemez.");
 // h is the header as it would be after the change, used for validation, while changes holds only
 // the columns actually written.
 var changes=Parse(mode,input.Values);var h=new Dictionary<string,object?>(g.Header);foreach(var p in changes)h[p.Key]=p.Value;
 if(string.IsNullOrWhiteSpace(S(h,"No")))throw new ArgumentException("Numara boş olamaz.");
 if(mode=="guarantees"&&S(h,"No").Length>16)throw new ArgumentException("Teminat numarası en fazla 16 karakter olabilir.");
 int currency=I(h,"DovizTuru");if(currency<=0)throw new ArgumentException("Döviz türü seçin.");
 // The currency must exist in Dovizturleri.
 if((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id",ct,("@id",currency))).Count!=1)throw new ArgumentException("Döviz türü geçersiz.");
 var date=h.GetValueOrDefault(mode=="guarantees"?"Baslangic":"Tarih") as DateTime?;if(date!=null)await GuardDate(date.Value,13,ct);
 // Both the new and the stored date must be open, so a card cannot be moved into or out of a
 // locked period.
 if(g.Header.GetValueOrDefault(mode=="guarantees"?"Baslangic":"Tarih") is DateTime oldDate)await GuardDate(oldDate,13,ct);
 // The account must be active only when the selection changed; for credits its currency (0 counts
 // as 1) must equal the card currency, and the account name is copied into Banka.
 if(I(h,"BankaId")>0){var account=await Account(I(h,"BankaId"),I(g.Header,"BankaId")!=I(h,"BankaId"),ct);if(mode=="credits"&&((I(account,"DovizTuru")<=0?1:I(account,"DovizTuru"))!=currency))throw new ArgumentException("Banka hesabı döviz türü akreditif döviz türü ile aynı olmalıdır.");changes["Banka"]=S(account,"HesapAdi");}
 // The project is checked only when it changed.
 if(I(h,"ProjeId")>0 && I(h,"ProjeId")!=I(g.Header,"ProjeId"))await Project(I(h,"ProjeId"),ct);
 var table=mode=="guarantees"?"Teminatlar":"Akreditifler";
 if(mode=="guarantees"){
  // New guarantees must choose a valid shape, type and state; an existing card may keep an invalid
  // stored value as long as it is not changed.
  var shape=I(h,"TeminatSekli");if(shape is not(1 or 2)){if(input.Id==0||shape!=I(g.Header,"TeminatSekli"))throw new ArgumentException("Alınan/verilen teminat seçin.");}
  if(I(h,"Tur") is<1or>8){if(input.Id==0||I(h,"Tur")!=I(g.Header,"Tur"))throw new ArgumentException("Teminat türü seçin.");}
  if(I(h,"Durumu") is<1or>4){if(input.Id==0||I(h,"Durumu")!=I(g.Header,"Durumu"))throw new ArgumentException("Teminat durumu seçin.");}
  foreach(var f in new[]{"VerenCariId","VerilenCariId"}){if(I(h,f)>0)await Customer(I(h,f),I(h,f)!=I(g.Header,f),ct);}
  // Numbers must be unique per company and TeminatSekli, checked only for new cards or a changed
  // number.
  if(input.Id==0||S(g.Header,"No")!=S(h,"No")){var duplicate=await Rows("SELECT Id FROM dbo.Teminatlar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND TeminatSekli=@shape AND Id<>@id",ct,("@no",S(h,"No")),("@shape",shape),("@id",input.Id));if(duplicate.Count>0)throw new ArgumentException("Bu numara başka bir teminat kartında kullanılmış.");}
  // Tutar is recomputed when any currency field is part of the change; a zero rate counts as 1.
  if(changes.ContainsKey("DovizTutari")||changes.ContainsKey("DovizKuru")||changes.ContainsKey("DovizTuru"))changes["Tutar"]=CollateralRules.LocalAmount(N(h,"DovizTutari"),N(h,"DovizKuru")==0?1:N(h,"DovizKuru"),currency);
  if(new[]{"KomisyonOrani","KomisyonTaksitSayisi","KomisyonTaksit"}.Any(changes.ContainsKey)||(changes.ContainsKey("Tutar")&&N(h,"KomisyonOrani")!=0)){
   // Commission uses the recomputed Tutar when one was set above, otherwise the stored one.
   var c=CollateralRules.Commission(changes.TryGetValue("Tutar",out var a)?Convert.ToDecimal(a):N(h,"Tutar"),N(h,"KomisyonOrani"),I(h,"KomisyonTaksitSayisi"));
   changes["KomisyonTutari"]=c.Total;changes["KomisyonTaksit"]=c.Installment;}
  // Non-manual numbering consumes the template for module 13 and the chosen shape, the same scope
  // Numbers reads.
  if(input.Id==0&&input.NumberMode!="manual")await ErpNumbering.Consume(connection,transaction,new ErpNumberScope(Bank.Company,Bank.UserId,context.Department,13,shape),input.NumberMode,input.NumberTemplateId,S(h,"No"),ct);
 }else{
  if(I(h,"BankaId")<=0||I(h,"CariId")<=0)throw new ArgumentException("Banka ve cari hesap seçin.");await Customer(I(h,"CariId"),I(h,"CariId")!=I(g.Header,"CariId"),ct);
  // Validity compares the card date with GecerlilikTarihi and throws on a rule violation.
  CollateralRules.Validity(date,h.GetValueOrDefault("GecerlilikTarihi") as DateTime?);
  // Once plan rows exist the currency can no longer change.
  if(g.Plans.Count>0&&currency!=I(g.Header,"DovizTuru"))throw new ArgumentException("Ödeme planı varken döviz türü değiştirilemez.");
  CollateralRules.Plans(N(h,"DovizTutari"),input.Plans,true);
  // Credit numbers are checked for uniqueness on every save.
  var duplicate=await Rows("SELECT Id FROM dbo.Akreditifler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id",ct,("@no",S(h,"No")),("@id",input.Id));if(duplicate.Count>0)throw new ArgumentException("Bu numara başka bir akreditif kartında kullanılmış.");
  // Tutar of a credit is recomputed from the current rate at the card date, or today without a
  // date.
  changes["Tutar"]=CollateralRules.LocalAmount(N(h,"DovizTutari"),await Rate(currency,date??DateTime.Today,ct),currency);
  if(input.Id==0){changes["Durumu"]=(short)0;changes["DurumuYazi"]="Yeni Onay Bekliyor.";}
 }
 // SirketKodu is set only on insert; the audit columns differ for insert and update.
 if(input.Id==0)changes["SirketKodu"]=Bank.Company;
 changes[input.Id==0?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=Bank.UserId;changes[input.Id==0?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=Bank.UserName+" · Web App";changes[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
 // Write returns the card id, which new plan rows need as their parent.
 int id=await Write(table,"Id",input.Id,changes,ct);await SavePlans(mode,id,g.Plans,input.Plans,ct);
 // After saving, the stored header and plan rows are re-read and their totals validated again
 // against DovizTutari.
 if(mode=="credits"){var fresh=await Header(mode,id,ct);var foreign=N(fresh,"DovizTutari");
  var details=await Details(mode,id,ct);CollateralRules.Plans(foreign,details.Select(p=>new CollateralPlan(I(p,"Id"),null,N(p,"TaksitTutari"),"",false,false)),true);}
 await Log(id,mode=="guarantees"?"Teminat kartı":"Akreditif kartı",input.Id==0,ct);return id;});
/// <summary>
/// Deletes removed plan rows, then inserts or updates the remaining ones; ids above zero must be
/// unique and belong to the card, and at most 10000 rows are accepted.
/// </summary>
async Task SavePlans(string mode,int id,List<Dictionary<string,object?>> old,List<CollateralPlan> plans,CancellationToken ct){
 if(plans.Count>10000||plans.Where(p=>p.Id>0).GroupBy(p=>p.Id).Any(g=>g.Count()!=1)||plans.Any(p=>p.Id<0||(p.Id>0&&!old.Any(o=>I(o,"Id")==p.Id))))throw new ArgumentException("Plan satırı seçimi geçersiz.");
 var credit=mode=="credits";var table=credit?"AkreditifOdemePlani":"TeminatKomisyonlari";
 foreach(var r in old.Where(o=>!plans.Any(p=>p.Id==I(o,"Id")))){
  // A credit installment with a payment cannot be removed; guarantee commission rows have no such
  // check.
  if(credit&&(N(r,"OdenenTutar")>0||I(r,"OdemeBankaHareketId")>0||B(r,"OdemeMuhasebelesti")))throw new ArgumentException("Ödeme yapılmış taksit silinemez.");
  await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,table,"Id",I(r,"Id"),[],(_,_,_)=>false,ct);
  await Exec($"DELETE dbo.{table} WHERE Id=@id",ct,("@id",I(r,"Id")));}
 // New credit installments are numbered after the highest existing TaksitNo, e.g. existing 1, 2
 // and 5 give new rows 6 and 7.
 int next=old.Select(o=>I(o,"TaksitNo")).DefaultIfEmpty(0).Max();
 foreach(var p in plans){
  var row=old.SingleOrDefault(o=>I(o,"Id")==p.Id);
  // Plan dates must be open in module 13, and a new credit installment must have a positive
  // amount.
  if(p.Date!=null)await GuardDate(p.Date.Value,13,ct);if(credit&&p.Id==0&&p.Amount<=0)throw new ArgumentException("Yeni taksit tutarı sıfırdan büyük olmalıdır.");
  var r=new Dictionary<string,object?>{[credit?"AkreditifId":"TeminatId"]=id,[credit?"Vade":"Tarih"]=p.Date,[credit?"TaksitTutari":"Tutar"]=p.Amount,["Aciklama"]=p.Description??""};
  // New credit rows get zero payment columns and the card's currency, read back from the stored
  // header.
  if(credit&&p.Id==0){r["TaksitNo"]=++next;r["OdenenTutar"]=0m;r["OdemeBankaHareketId"]=0;r["TaksitTipi"]="";r["DovizTuru"]=I(await Header("credits",id,ct),"DovizTuru");}
  // Guarantee rows also carry the two invoice flags; SirketKodu is set only on insert.
  if(!credit){r["FaturaGeldi"]=p.Received;r["FaturaYansitildi"]=p.Reflected;}if(p.Id==0)r["SirketKodu"]=Bank.Company;
  await Write(table,"Id",p.Id,r,ct);}}
/// <summary>
/// Replaces the plan rows of an existing credit without touching its header.
/// </summary>
internal async Task<int> UpdatePlans(CollateralSave input,CancellationToken ct)=>await Atomic(async()=>{
 if(input.Id<=0)throw new ArgumentException("Akreditif seçin.");var g=await GraphFor("credits",input.Id,ct);Check(input.Scope,input.Version,g);
 // Once stage 2 is posted the plan rows are frozen.
 if(B(g.Header,"MuhasebelestiKesinlesme"))throw new ArgumentException("Kesinleşmiş akreditifin ödeme planı güncellenemez.");
 CollateralRules.Plans(N(g.Header,"DovizTutari"),input.Plans,false);await SavePlans("credits",input.Id,g.Plans,input.Plans,ct);
 await Log(input.Id,"Akreditif ödeme planı güncellendi",false,ct);return input.Id;});
/// <summary>
/// Lists guarantees for mode guarantees and credits for every other mode, expanding to plan rows
/// for plans and payment.
/// </summary>
internal async Task<List<Dictionary<string,object?>>> List(string mode,CancellationToken ct){
bool guarantee=mode=="guarantees";var rows=await Rows(guarantee?
"SELECT t.Id,t.No,t.Tur,t.TeminatSekli,t.Durumu,t.Baslangic,t.Bitis,t.Ozelkod,t.SeriNo,t.Banka,t.BankaId,t.BorcluAdi,t.BorcluVergiNoTckNo,t.Aciklama,t.Tutar,t.DovizTutari,t.DovizTuru,\r\nd.MerkezBankasıKodu DovizturuSozel,c.Adi AlinanHesap,v.Adi VerilenHesap,\r\n(SELECT TOP(1) old.Adi FROM dbo.TeminatHareketleri h JOIN dbo.Cariler old ON old.CariId=h.CariId AND old.SirketKodu=@company WHERE h.TeminatId=t.Id AND h.SonrakiDurumu=0 AND h.OncekiDurum IS NULL ORDER BY h.Id) AlinanHesapEski,\r\nc.YetkiKodu CustomerAuthority,c.Turu CustomerType,v.YetkiKodu OtherAuthority,v.Turu OtherType,b.YetkiKodu BankAuthority,\r\n(SELECT TOP(1) h.Tarih FROM dbo.TeminatHareketleri h WHERE h.TeminatId=t.Id AND h.SonrakiDurumu=0 AND h.OncekiDurum IS NULL ORDER BY h.Id) GirisTarihi,\r\n(SELECT TOP(1) h.Tarih FROM dbo.TeminatHareketleri h WHERE h.TeminatId=t.Id AND h.SonrakiDurumu>0 AND h.OncekiDurum IS NULL ORDER BY h.Id) CikisTarihi,\r\nt.VerenCariId,t.VerilenCariId\r\nFROM dbo.Teminatlar t LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=t.DovizTuru\r\nLEFT JOIN dbo.Cariler c ON c.CariId=t.VerenCariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler v ON v.CariId=t.VerilenCariId AND v.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=t.BankaId AND b.SirketKodu=@company\r\nWHERE t.SirketKodu=@company ORDER BY t.No,t.Id":
"SELECT a.*,d.MerkezBankasıKodu DovizturuSozel,c.Adi CariAdi,c.Kodu CariKodu,c.MuhasebeKodu CariMuhasebeKodu,b.HesapKodu BankaKodu,COALESCE(b.MuhasebeKoduNakit,b.MuhasebeKoduKredi) BankaMuhasebeKodu,\r\nc.YetkiKodu CustomerAuthority,c.Turu CustomerType,b.YetkiKodu BankAuthority\r\nFROM dbo.Akreditifler a LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=a.DovizTuru\r\nLEFT JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=a.BankaId AND b.SirketKodu=@company\r\nWHERE a.SirketKodu=@company ORDER BY a.No,a.Id",ct);
 // First pass drops rows whose customer, other customer or bank authority or customer type the
 // user may not see.
 rows=rows.Where(r=>context.Code(r.GetValueOrDefault("CustomerAuthority"))&&(Bank.Access.Unrestricted||!Bank.Access.HiddenTypes.Contains((short)I(r,"CustomerType")))&&
 context.Code(r.GetValueOrDefault("BankAuthority"))&&(!guarantee||context.Code(r.GetValueOrDefault("OtherAuthority"))&&(Bank.Access.Unrestricted||!Bank.Access.HiddenTypes.Contains((short)I(r,"OtherType"))))).ToList();
 foreach(var r in rows.ToArray()){
  // Second pass loads each card's graph and drops it on an access error; this call is not inside
  // Atomic, so the transaction field is null for it.
  try{await GraphFor(guarantee?"guarantees":"credits",I(r,"Id"),ct);}catch(ErpAccessDeniedException){rows.Remove(r);continue;}
  // The helper authority columns are removed from the output.
  foreach(var x in new[]{"CustomerAuthority","CustomerType","OtherAuthority","OtherType","BankAuthority"})r.Remove(x);
  if(guarantee){
   r["TuruSozel"]=I(r,"Tur") is>=1 and<=8?CollateralRules.Types[I(r,"Tur")-1]:"";r["DurumuSozel"]=I(r,"Durumu") is>=1 and<=4?CollateralRules.States[I(r,"Durumu")-1]:"";
   // The display rate is Tutar / DovizTutari, or 1 when DovizTutari is zero, as in Open.
   r["TeminatSekliSozel"]=I(r,"TeminatSekli")==1?"Alınan Teminat":"Verilen Teminat";r["DovizKuru"]=N(r,"DovizTutari")==0?1:N(r,"Tutar")/N(r,"DovizTutari");
  }else r["DurumuYazi"]=I(r,"Durumu") is>=0 and<=3?CollateralRules.CreditStates[I(r,"Durumu")]:S(r,"DurumuYazi");
 }
 // Only plans and payment modes continue to the per-installment list.
 if(mode is not("plans"or"payment"))return[.. rows.Select(Exact)];
 var parents=rows.ToDictionary(r=>I(r,"Id"));
 // Plan rows with a null SirketKodu are included; rows whose credit was filtered out are skipped
 // below.
 var plans=await Rows("SELECT * FROM dbo.AkreditifOdemePlani WHERE SirketKodu=@company OR SirketKodu IS NULL ORDER BY Vade,TaksitNo,Id",ct);
 var currencies=(await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri",ct)).ToDictionary(r=>I(r,"DovizTuru"),r=>S(r,"MerkezBankasıKodu"));var result=new List<Dictionary<string,object?>>();
 foreach(var p in plans.Where(p=>parents.ContainsKey(I(p,"AkreditifId")))){var a=parents[I(p,"AkreditifId")];
  foreach(var f in new[]{"CariAdi","CariKodu","CariMuhasebeKodu","BankaKodu","BankaMuhasebeKodu","Banka"})p[f]=a.GetValueOrDefault(f);
  // Payment mode shows the header currency, at least 1, for plan rows without one, matching the
  // currency Pay uses.
  if(mode=="payment"&&I(p,"DovizTuru")<=0)p["DovizTuru"]=Math.Max(1,I(a,"DovizTuru"));
  p["AkreditifNo"]=a["No"];p["AkreditifDurumu"]=a["DurumuYazi"];p["DovizKodu"]=currencies.GetValueOrDefault(I(p,"DovizTuru"))??"";p["Muhasebelesti"]=B(p,"OdemeMuhasebelesti");
  // Each plan row gets the credit's number, state and customer and bank columns plus a payment
  // state derived from installment and paid amounts.
  p["OdemeDurumu"]=CollateralRules.PaymentState(N(p,"TaksitTutari"),N(p,"OdenenTutar"));result.Add(Exact(p));}
 return result;} 
internal async Task<object> Lookup(string mode,string kind,string search,int page,int parent,CancellationToken ct,int size=100,string? sort=null,bool descending=false,string? filters=null){
 // Search text is limited to 100 characters, pages to 0 through 100000 and page size to 1 through
 // 100.
 if(search.Length>100||page<0||page>100000||size is<1or>100)throw new ArgumentException("Arama veya sayfa geçersiz.");
 List<Dictionary<string,object?>> rows;
 switch(kind){
  case "customers":
   rows=await Rows("SELECT CariId id,Kodu code,Adi name,VergiNo,YetkiKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu,CariId",ct,("@search",search));
   // Customers are filtered by authority code and hidden types after the query.
   rows=rows.Where(r=>context.Code(r["YetkiKodu"])&&(Bank.Access.Unrestricted||!Bank.Access.HiddenTypes.Contains((short)I(r,"Turu")))).ToList();break;
  case "banks":
   rows=await Rows("SELECT ID id,HesapKodu code,HesapAdi name,DovizTuru,HesapTuru,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 AND (@search=N'' OR CHARINDEX(@search,HesapKodu)>0 OR CHARINDEX(@search,HesapAdi)>0) ORDER BY HesapKodu,ID",ct,("@search",search));
   // In payment mode only HesapTuru 0 accounts are offered, the same rule Pay enforces.
   rows=rows.Where(r=>context.Code(r["YetkiKodu"]) && (mode!="payment" || I(r,"HesapTuru")==0)).ToList();break;
  case "projects":
   // Projects are mapped to id, code and name; the authority check runs only when the column
   // exists.
   rows=(await Rows("SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu,Id",ct,("@search",search))).Where(r=>!r.ContainsKey("YetkiKodu")||context.Code(r["YetkiKodu"])).Select(r=>new Dictionary<string,object?>{["id"]=r["Id"],["code"]=r["Kodu"],["name"]=r["Adi"]}).ToList();break;
  case "currencies":
   rows=await Rows("SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);break;
  case "plans":
   // Plans reuse the payment list, so they carry the same access filtering as List.
   var plans=(await List("payment",ct)).Select(r=>{r["id"]=r["Id"];r["code"]=r["AkreditifNo"];r["name"]=r["CariAdi"];return r;}).ToList();rows=plans;break;
  case "imports":
   // Header loads the parent credit with its access checks; only open imports of its customer in
   // visible departments are offered.
   var header=await Header("credits",parent,ct);rows=(await Rows("SELECT Id id,No code,CariHesapAdi name,Tarih,BolumKodu FROM dbo.DisTicaretIthalatFisleri WHERE SirketKodu=@company AND CariHesapId=@customer AND ISNULL(Kapandi,0)=0 AND (@search=N'' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,CariHesapAdi)>0) ORDER BY Tarih DESC,Id DESC",ct,("@customer",I(header,"CariId")),("@search",search))).Where(r=>context.DepartmentVisible(r.GetValueOrDefault("BolumKodu"))).ToList();break;
  default:throw new ArgumentException("Seçim rehberi geçersiz.");
 }
 var textKinds=new Dictionary<string,string>{["code"]="text",["name"]="text"};
 // Plan lookups add date, number and text column kinds for sorting and filtering.
 if(kind=="plans"){textKinds["Vade"]="date";textKinds["TaksitTutari"]="number";textKinds["DovizKodu"]="text";}
 // Total is counted after sorting and filtering but before paging.
 rows=GridRecordQuery.Apply(rows,textKinds,sort,descending,search,filters).ToList();var total=rows.Count;
 // Authority, type and department helper columns are stripped from each returned row.
 return new{data=rows.Skip(page*size).Take(size).Select(r=>r.Where(p=>p.Key is not("YetkiKodu"or"Turu"or"BolumKodu")).ToDictionary(p=>p.Key,p=>(object?)p.Value)),total};}
/// <summary>
/// Returns numbering templates for module 13 and the given shape, the scope that Save consumes for
/// new guarantees.
/// </summary>
internal async Task<object> Numbers(int shape,CancellationToken ct){if(shape is not(1 or 2))throw new ArgumentException("Teminat şekli geçersiz.");
 return await ErpNumbering.Read(connection,transaction,new ErpNumberScope(Bank.Company,Bank.UserId,context.Department,13,shape),ct,false);}
}
