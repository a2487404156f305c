/*
 * Reads, previews, corrects, seeds, lists, saves and deletes chart-of-accounts rows for the
 * context's company. Each write runs in a serializable transaction whose reads take
 * UPDLOCK/HOLDLOCK, so the rows it checked stay fixed until commit. Reads return version strings
 * from AccountingVoucherStore.Version, and writes reject a mismatched version or scope with 409 or
 * access denied. Each written or deleted row gets an ErpBusinessLog entry in the same transaction.
 * Save and Delete call verifySource before any database work.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed class AccountPlanStore(SqlConnection connection,AccountingVoucherContext context,int timeout,Action verifySource)
{private SqlConnection connection=connection;private AccountingVoucherContext context=context;private int timeout=timeout;private Action verifySource=verifySource;const string Table="MuhasebeHesapPlani";
/// <summary>
/// Orders by Id so the preview and the correction build their combined version from rows in the
/// same order.
/// </summary>
async Task<List<Dictionary<string,object?>>> TypeRows(SqlTransaction tx,CancellationToken ct)=>
await SqlRowReader.Read(connection,tx,"SELECT * FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",timeout,ct,("@company",context.Company));
/// <summary>
/// Folds each row's version, in the order given, into one version for the whole set.
/// </summary>
static string TypesVersion(List<Dictionary<string,object?>> rows)=>AccountingVoucherStore.Version(rows.Select(AccountingVoucherStore.Version).ToArray());
/// <summary>
/// A row qualifies when CorrectedType, judged against every non-empty code, returns a type and the
/// stored HesapTuru is null or different. A null result means the row is left alone.
/// </summary>
static List<(Dictionary<string,object?>Row,int Type)> TypeChanges(List<Dictionary<string,object?>> rows)
{var codes=rows.Select(r=>S(r,"Kod")).Where(c=>c.Length>0).ToArray();List<(Dictionary<string,object?>Row,int Type)> b=[];
 foreach(var e in rows){var f=AccountPlanRules.CorrectedType(S(e,"Kod"),codes);if(f!=null&&(e.GetValueOrDefault("HesapTuru")==null||I(e,"HesapTuru")!=f.GetValueOrDefault()))b.Add((e,f.GetValueOrDefault()));}
 return b;}
/// <summary>
/// Only counts pending corrections. The returned version and scope must be sent back to
/// CorrectTypes.
/// </summary>
internal async Task<object>PreviewTypes(CancellationToken ct){await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var rows=await TypeRows(tx,ct);var changes=TypeChanges(rows);await tx.CommitAsync(ct);return new{count=changes.Count,version=TypesVersion(rows),scope=context.Scope};}
internal async Task<object>CorrectTypes(AccountPlanTypes input,CancellationToken ct)
{if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var rows=await TypeRows(tx,ct);if(input.Version!=TypesVersion(rows))throw new CardRuleException("Hesap planı değişti. Düzeltme önizlemesini yeniden açın.",409);
 // The changes are derived again inside the transaction. Only HesapTuru is written, each row is
 // logged, and a single commit covers them all.
 var changes=TypeChanges(rows);foreach(var change in changes){var(row,type)=change;var id=I(row,"Id");await SqlRecordWriter.Write(connection,tx,Table,"Id",id,new Dictionary<string,object?>{["HesapTuru"]=type},timeout,ct);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,id,"Muhasebe hesap türü düzeltme",false,ct);}await tx.CommitAsync(ct);return new{corrected=changes.Count};}
internal async Task<object>CreateStandard(AccountPlanStandard input,CancellationToken ct)
{if(!context.Admin||input.Scope!=context.Scope)throw new ErpAccessDeniedException();
 await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
 var schema=await SqlRecordSchema.Read(connection,tx,Table,timeout,ct);int created=0,skipped=0;
 // Accounts already present by company and code are counted as skipped. Only missing ones are
 // inserted, so running this again creates nothing new.
 foreach(var account in StandardAccountPlan.Accounts){var existing=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code",timeout,ct,("@company",context.Company),("@code",account.Code));
  if(existing.Count>0){skipped++;continue;}
  // AnaHesap takes the first three characters, or the whole code if it is shorter. For example,
  // "100.01" gives "100" and "12" stays "12". The listed columns are set to null explicitly.
  Dictionary<string,object?> values=new(){["SirketKodu"]=context.Company,["Kod"]=account.Code,["Adi"]=account.Name,["Aciklama"]=account.Description,["Kategori"]="",["HesapIsleyisAlacak"]=true,["Birimi"]="AD",["AnaHesap"]=account.Code[..Math.Min(3,account.Code.Length)],["Aktif"]=true};foreach(var n in new[]{"HesapIsleyisBorc","OzelKodu","DevirId","NameEnglish","HesapTuru","ParasalOlmayanHesap","EnflasyonDuzeltmeFarkHesabi","BilancodaGizle","KdvOrani"})values[n]=null;
  // Passing true validates the values as an insert. An Id of 0 makes Write insert and return the
  // new key.
  SqlRecordSchema.Validate(schema,values,true);var id=await SqlRecordWriter.Write(connection,tx,Table,"Id",0,values,timeout,ct);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,id,"Standart muhasebe hesap planı",true,ct);created++;
 }
 await tx.CommitAsync(ct);return new{created,skipped};
}
static int I(Dictionary<string,object?> r,string k)=>AccountingVoucherStore.I(r,k);static string S(Dictionary<string,object?> r,string k)=>AccountingVoucherStore.S(r,k);
internal async Task<object>List(int status,int mode,CancellationToken ct){
 // status selects 0 all, 1 active or 2 inactive rows. mode selects the balance view (0 to 2).
 if(status<0||status>2||mode<0||mode>2)throw new ArgumentException("Hesap planı görünümü geçersiz.");
 // Listing reads without a transaction or lock hints.
 var rows=await SqlRowReader.Read(connection,null,"SELECT * FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company ORDER BY Kod,Id",timeout,ct,("@company",context.Company));
 var entries=await SqlRowReader.Read(connection,null,"""
SELECT d.HesapId,d.Borc,d.Alacak,d.BolumKodu,d.GizliBelge,f.BolumKodu FisBolumKodu,f.GizliBelge FisGizliBelge
FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company
""",timeout,ct,("@company",context.Company));
 // Voucher lines count toward balances only if the context can see them and their voucher's
 // department. Lines on hidden vouchers also need CanHidden.
 Dictionary<int,Dictionary<string,object?>[]> balances=entries.Where(r=>context.Visible(r)&&context.Department(r["FisBolumKodu"]))
  .Where(r=>context.CanHidden||r["FisGizliBelge"] is not true)
  .GroupBy(r=>I(r,"HesapId")).ToDictionary(g=>g.Key,g=>g.ToArray());
 // A row whose Aktif is not a bool passes only when status is 0.
 rows=rows.Where(r=>status==0||(r.GetValueOrDefault("Aktif")is bool a&&(status==1)==a)).ToList();
 // Each account gets its overall balance plus split balances for lines flagged GizliBelge and for
 // the rest. An account with no lines gets zeros.
 var calculated=rows.Select(r=>{var v=balances.GetValueOrDefault(I(r,"Id"))??[];return new AccountPlanBalance(I(r,"Id"),S(r,"Kod"),I(r,"HesapTuru"),Sum(v),Sum(v.Where(x=>x["GizliBelge"] is true)),Sum(v.Where(x=>x["GizliBelge"] is not true)));}).ToArray();
 // mode 2 is passed to Totals as its flag. The results are keyed by account Id for the loop below.
 var totals=AccountPlanRules.Totals(calculated,mode==2).ToDictionary(r=>r.Id);
 // A positive balance fills BakiyeBorc, and a negative one fills BakiyeAlacak as a positive
 // number. For example, -150 gives BakiyeAlacak 150 and BakiyeBorc null. In mode 0, Bakiye uses
 // AccountPlanRules.Standard instead of the total.
 foreach(var r in rows){var b=totals[I(r,"Id")];r["YeniKod"]=r["Kod"];r["BakiyeBorc"]=b.Balance>0?b.Balance:null;r["BakiyeAlacak"]=b.Balance<0?-b.Balance:null;r["Bakiye"]=mode==0?AccountPlanRules.Standard(calculated.Single(a=>a.Id==b.Id),calculated):b.Balance;r["BakiyeGb"]=b.Hidden;r["BakiyeNormal"]=b.Normal;r["HesapTuruYazi"]=I(r,"HesapTuru")switch{0=>"Ana Hesap",1=>"Grup Hesap",2=>"Alt Hesap",_=>"Bilinmiyor"};}
 return new{data=rows.Select(AccountingVoucherStore.Exact)};}
/// <summary>
/// Restricted to the context's company, and returns 404 if nothing matches. Inside a transaction
/// the lock hints hold the row until commit.
/// </summary>
async Task<Dictionary<string,object?>>Read(int id,SqlTransaction? tx,CancellationToken ct)=>((await SqlRowReader.Read(connection,tx,"SELECT * FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",context.Company))).SingleOrDefault())??throw new CardRuleException("Muhasebe hesabı bulunamadı.",404);
internal async Task<object>Open(int id,CancellationToken ct){var row=await Read(id,null,ct);return new{row=AccountingVoucherStore.Exact(row),version=AccountingVoucherStore.Version(row),scope=context.Scope};}
/// <summary>
/// Checks scope before version, so a foreign scope gets access denied rather than 409.
/// </summary>
void Version(Dictionary<string,object?>row,string version,string scope){
 if(scope!=context.Scope)throw new ErpAccessDeniedException();
 if(AccountingVoucherStore.Version(row)!=version)throw new CardRuleException("Hesap başka bir kullanıcı tarafından değiştirildi. Yeniden açın.",409);}
internal async Task<object>Save(AccountPlanSave input,CancellationToken ct)
{verifySource();AccountPlanRules.Demand(input.Code,input.Type,input.Operation);if(input.Scope!=context.Scope)throw new ErpAccessDeniedException();await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
 // Id 0 means a new account, so there is no version to check.
 if(input.Id>0)Version(await Read(input.Id,tx,ct),input.Version,input.Scope);
 var all=await SqlRowReader.Read(connection,tx,"SELECT Id,Kod FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",timeout,ct,("@company",context.Company));
 // Excluding the card's own Id lets an update keep its current code.
 var same=await SqlRowReader.Read(connection,tx,"SELECT Id FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code AND Id<>@id",timeout,ct,("@company",context.Company),("@code",input.Code),("@id",input.Id));
 if(same.Count>0)throw new CardRuleException("Muhasebe hesap kodu başka bir kartta kullanılmış.",409);
 // For new accounts only: if any existing account that IsChild pairs with the new code already has
 // voucher lines, the insert is refused and that account's code is reported.
 if(input.Id==0)foreach(var parent in all.Where(r=>AccountPlanRules.IsChild(S(r,"Kod"),input.Code))){var moves=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND HesapId=@id",timeout,ct,("@company",context.Company),("@id",I(parent,"Id")));if(moves.Count>0)throw new CardRuleException("Üst hesap hareket gördüğü için alt hesap tanımlanamaz: "+S(parent,"Kod"),409);}
 // Operation 1 gives debit-only (Borc true, Alacak false), 2 gives credit-only, and any other
 // value allows both.
 Dictionary<string,object?> values=new(){["SirketKodu"]=context.Company,["Kod"]=input.Code,["Adi"]=input.Name,["Aciklama"]=input.Description,["NameEnglish"]=input.EnglishName,["Kategori"]=input.Category,["OzelKodu"]=input.SpecialCode,["HesapTuru"]=input.Type,["HesapIsleyisBorc"]=input.Operation!=2,["HesapIsleyisAlacak"]=input.Operation!=1,["Aktif"]=input.Active,["ParasalOlmayanHesap"]=input.NonMonetary,["BilancodaGizle"]=input.ExcludeBalance,["EnflasyonDuzeltmeFarkHesabi"]=input.InflationAccount,["KdvOrani"]=input.Vat,["Birimi"]="",["AnaHesap"]=input.Code[..Math.Min(3,input.Code.Length)]};SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values,input.Id==0);
 // Write inserts when input.Id is 0, otherwise it updates. The log entry marks whether the record
 // was created.
 var id=await SqlRecordWriter.Write(connection,tx,Table,"Id",input.Id,values,timeout,ct);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,id,"Muhasebe hesap planı",input.Id==0,ct);await tx.CommitAsync(ct);return new{id};}
/// <summary>
/// The row is locked and checked against the caller's version and scope before any delete rule
/// runs.
/// </summary>
internal async Task<object>Delete(AccountPlanDelete input,CancellationToken ct){verifySource();await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var row=await Read(input.Id,tx,ct);Version(row,input.Version,input.Scope);
 // Any single voucher line on the account is enough to pass a nonzero count.
 var moves=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE HesapId=@id",timeout,ct,("@id",input.Id));
 AccountPlanRules.DemandDelete(row["Aktif"]as bool?,moves.Count);
 // Anything other than exactly one deleted row returns 409. Disposing without commit rolls the
 // transaction back.
 await using var command=new SqlCommand("DELETE dbo.MuhasebeHesapPlani WHERE Id=@id AND SirketKodu=@company",connection,tx){CommandTimeout=timeout};command.Parameters.AddWithValue("@id",input.Id);command.Parameters.AddWithValue("@company",context.Company);var affected=await command.ExecuteNonQueryAsync(ct);if(affected!=1)throw new CardRuleException("Hesap silinemedi.",409);
 await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,11,1,input.Id,"Muhasebe hesap planı silme",false,ct,true);await tx.CommitAsync(ct);return new{deleted=true};}
/// <summary>
/// Debit minus credit over the lines. For example, Borc 100 and Alacak 30 give 70, and an empty set
/// gives 0.
/// </summary>
internal static decimal Sum(IEnumerable<Dictionary<string,object?>>v)=>v.Sum(x=>AccountingVoucherStore.N(x,"Borc")-AccountingVoucherStore.N(x,"Alacak"));}
