/*
 * Creates and updates cash card rows for one company inside a serializable transaction. A card's
 * version is a hash of its projected row, and a save checks the session scope and that version
 * before validating code uniqueness, currency, department, currency changes and the accounting
 * account. It then writes the row and a business log entry, and commits both together. A POST
 * endpoint builds a cash-flow console report after checking configuration and user rights, and a
 * helper decides whether an authority code is visible.
 */
namespace BrivoVel.Server;
internal sealed record CashCardSave(int Id,string Version,string Scope,string Code,string Name,short CurrencyId,bool Active,string Department,string SpecialCode,string AuthorityCode,string AccountingCode);
internal sealed class CashCardStore(Microsoft.Data.SqlClient.SqlConnection connection,string company,int userId,string userName,int timeout,int companyId=0)
{const string Projection="ID id,KasaKodu code,Adi name,DovizTuru currencyId,Aktif active,BolumKodu department,OzelKodu specialCode,YetkiKodu authorityCode,MuhasebeKodu accountingCode,KilitTarihi lockDate,Kilitleyen lockedBy";
/// <summary>
/// Hashes the JSON form of the row, so a change to any projected column, including the lock
/// columns, gives a different string. A new card is compared against the hash of an empty
/// dictionary.
/// </summary>
internal static string Version(System.Collections.Generic.Dictionary<string,object?>row)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(row))));
/// <summary>
/// Inside a transaction, UPDLOCK plus HOLDLOCK keep the row locked until commit so the version
/// check stays valid. A missing row, or one owned by another company, raises access denied rather
/// than a not-found error.
/// </summary>
internal async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string,object?>>Open(int id,Microsoft.Data.SqlClient.SqlTransaction? transaction,System.Threading.CancellationToken ct)=>(await SqlRowReader.Read(connection,transaction,$"SELECT {Projection} FROM dbo.KasaKartlari WITH({(transaction==null?"HOLDLOCK":"UPDLOCK,HOLDLOCK")}) WHERE ID=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
/// <summary>
/// Id 0 means insert and a positive Id means update. Only Code must be non-blank; the other text
/// fields may be empty but not null.
/// </summary>
internal async System.Threading.Tasks.Task<int>Save(CashCardSave input,System.Func<System.Collections.Generic.Dictionary<string,object?>,bool>canAccess,System.Threading.CancellationToken ct){if(input.Id<0||string.IsNullOrWhiteSpace(input.Code)||input.Code.Length>100||input.Name is null||input.Name.Length>500||input.CurrencyId<=0||input.Department is null||input.SpecialCode is null||input.AuthorityCode is null||input.AccountingCode is null)throw new ArgumentException("Kasa kodu ve döviz türünü kontrol edin.");
// Scope must equal the userId:company:companyId string built from this store's own arguments, so a
// card opened under another session is refused.
if(input.Scope!=$"{userId}:{company}:{companyId}")throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Kartı yeniden açın.",409,null);
// Serializable isolation holds the range locks taken by the existence checks below until commit,
// so a concurrent save cannot slip in a duplicate code.
var t=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// For a new card canAccess receives an empty dictionary.
try{Dictionary<string,object?>old=input.Id==0?new Dictionary<string,object?>():await Open(input.Id,t,ct);if(!canAccess(old))throw new ErpAccessDeniedException();
if(Version(old)!=input.Version)throw new BrivoVel.Application.CardRuleException("Kasa kartı değişti. Yeniden açın.",409,null);
async Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>>Read(string sql,params(string name,object?value)[]args)=>await SqlRowReader.Read(connection,t,sql,timeout,ct,args);
// On insert the ID<>0 test excludes nothing, so any existing card with the same code in the
// company blocks the save.
if((await Read("SELECT ID FROM dbo.KasaKartlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KasaKodu=@code AND ID<>@id",("@company",company),("@code",input.Code.Trim()),("@id",input.Id))).Count>0)throw new BrivoVel.Application.CardRuleException("Kasa kodu başka bir kartta kullanılıyor.",409,null);
if((await Read("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@currency",("@currency",input.CurrencyId))).Count!=1)throw new ArgumentException("Geçerli bir döviz seçin.");
if((await Read("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",("@company",company),("@department",input.Department))).Count!=1)throw new ArgumentException("Şirketin geçerli bir bölümünü seçin.");
// The currency can change only while no rows in KasaFisleri reference the card. A null stored
// currency is read as 1.
if(input.Id>0&&Convert.ToInt32(old["currencyId"]??1)!=input.CurrencyId&&(await Read("SELECT TOP(1) ID FROM dbo.KasaFisleri WITH(HOLDLOCK) WHERE KasaId=@id",("@id",input.Id))).Count>0)throw new BrivoVel.Application.CardRuleException("Hareketi bulunan kasanın döviz türü değiştirilemez.",409,null);
// A blank accounting code skips this check. Otherwise every account starting with the code is
// fetched.
if(!string.IsNullOrWhiteSpace(input.AccountingCode)){var rows=await Read("SELECT Kod FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND LEFT(Kod,LEN(@code))=@code",("@company",company),("@code",input.AccountingCode.Trim()));
if(!rows.Any(r=>Convert.ToString(r["Kod"])==input.AccountingCode.Trim())||rows.Any(r=>{var o=Convert.ToString(r["Kod"])??"";return o.Length>input.AccountingCode.Trim().Length&&".,- ()*_".Contains(o[input.AccountingCode.Trim().Length]);}))throw new ArgumentException("Geçerli bir alt muhasebe hesabı seçin; grup/kebir hesabı kullanılamaz.");}
// The keys are the target column names. Department is stored untrimmed, unlike the other text
// fields.
var values=new Dictionary<string,object?>{["KasaKodu"]=input.Code.Trim(),["Adi"]=input.Name.Trim(),["DovizTuru"]=input.CurrencyId,["Aktif"]=input.Active,["BolumKodu"]=input.Department,["OzelKodu"]=input.SpecialCode.Trim(),["YetkiKodu"]=input.AuthorityCode.Trim(),["MuhasebeKodu"]=input.AccountingCode.Trim()};
// Reads the live column definitions so that each string value is checked against its column's
// length. A negative limit skips the check, and non-string values are never checked.
foreach(var column in await Read("SELECT name,max_length,TYPE_NAME(system_type_id) type FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.KasaKartlari')")){var name=Convert.ToString(column["name"])!;if(!values.TryGetValue(name,out var raw)||raw is not string text)continue;var limit=SqlTextStorage.CharacterLimit(Convert.ToString(column["type"])!,Convert.ToInt32(column["max_length"]));if(limit>=0&&text.Length>limit)throw new ArgumentException(name+" alanı en fazla "+limit+" karakter olabilir.");}
// Column names come only from the fixed keys above, and all values go in as parameters.
string sql=input.Id==0?$"INSERT dbo.KasaKartlari({string.Join(',',values.Keys)},SirketKodu) OUTPUT INSERTED.ID VALUES({string.Join(',',values.Keys.Select(k=>"@"+k))},@company)":
$"UPDATE dbo.KasaKartlari SET {string.Join(',',values.Keys.Select(k=>k+"=@"+k))} OUTPUT INSERTED.ID WHERE ID=@id AND SirketKodu=@company";
using var q=new Microsoft.Data.SqlClient.SqlCommand(sql,connection,t){CommandTimeout=timeout};foreach(var kv in values)q.Parameters.AddWithValue("@"+kv.Key,kv.Value);q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@id",input.Id);
// An UPDATE that matches no row returns null, which converts to 0 and ends in a 409.
var id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));if(id<=0)throw new BrivoVel.Application.CardRuleException("Kasa kartı kaydedilemedi.",409,null);
// The log entry shares the transaction, so it disappears if the save fails before commit.
await ErpBusinessLog.Write(connection,t,timeout,company,userId,userName,4,0,id,"Kasa kartı",input.Id==0,ct,false,null,ErpBusinessLog.Card(values["KasaKodu"],values["Adi"]));
// Disposing an uncommitted SqlTransaction rolls it back, so every exception above undoes all
// writes.
await t.CommitAsync(ct);return id;}finally{t.Dispose();}}}
/// <summary>
/// Builds the cash-flow console report for the active user and company. The validation,
/// configuration, access and amount-visibility checks all run before any data is read.
/// </summary>
internal sealed class CashConsoleService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,CashFlowStore store)
{internal async System.Threading.Tasks.Task<object>Report(BrivoVel.Application.CashConsoleFilter filter,System.Threading.CancellationToken ct){
// The horizon is validated first, so a bad filter returns 400 even in a demo setup.
BrivoVel.Application.CashConsoleRules.Validate(filter.Horizon);if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))throw new BrivoVel.Application.CardRuleException("Örnek ortamda gerçek nakit akış konsolu üretilmez.",409,null);
await menu.YukleAsync(ct);var caller=menu.AktifKullanici;var access=await identities.CustomersAsync(caller,menu.SirketNo,ct,"34-2-003");
using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
var user=await SqlRowReader.Read(connection,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
// A missing user row denies everyone, admins included. Non-admins are denied when the hidden flag
// is true.
if(user.Count!=1||!menu.AktifKullanici.Admin&&user[0].GetValueOrDefault("hidden") is bool hidden&&hidden)throw new ErpAccessDeniedException();
var snapshot=await store.Read(new("weekly","TRY",true,3),access,ct,filter.Horizon);
// Revision ties the result to the user and company it was computed for.
return new{Result=BrivoVel.Application.CashConsoleRules.Calculate(filter.Horizon,snapshot),Revision=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}"};}
/// <summary>
/// Maps failures to HTTP results: argument errors give 400, rule errors give their own status,
/// denied access gives 403, a missing company gives 409 and SQL errors give 503, so no partial
/// report is ever returned.
/// </summary>
internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)=>app.MapPost("/api/cash-console/report",async(BrivoVel.Application.CashConsoleFilter input,CashConsoleService service,System.Threading.CancellationToken ct)=>{try{return Microsoft.AspNetCore.Http.Results.Ok(await service.Report(input,ct));}catch(ArgumentException ex){return Microsoft.AspNetCore.Http.Results.BadRequest(new{error=ex.Message});}catch(BrivoVel.Application.CardRuleException ex){return Microsoft.AspNetCore.Http.Results.Problem(title:ex.Message,statusCode:ex.Status);}catch(ErpAccessDeniedException){return Microsoft.AspNetCore.Http.Results.Problem(title:"Nakit Akış Konsolu veya tutarsal alan yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Microsoft.AspNetCore.Http.Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(Microsoft.Data.SqlClient.SqlException ex){return Microsoft.AspNetCore.Http.Results.Problem(title:"Nakit akış kaynakları okunamadı (SQL "+ex.Number+"). Kısmi rapor gösterilmedi.",statusCode:503);}});
}
/// <summary>
/// Returns true for unrestricted callers, for a null or empty authority, or when the authority's
/// text is in codes. For example, with codes ["A"], authority "B" is refused and "" is allowed.
/// </summary>
internal static class CashAccountScope
{internal static bool Allows(bool unrestricted,System.Collections.Generic.IReadOnlyList<string>codes,object?authority)=>unrestricted||string.IsNullOrEmpty(Convert.ToString(authority))||codes.Contains(Convert.ToString(authority));
}
