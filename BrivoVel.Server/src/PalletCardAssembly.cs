/*
 * Serves a company's pallet cards over three HTTP endpoints: list, batch save and delete. Each
 * endpoint calls the service, which checks permissions and that the caller's session scope still
 * matches, then hands off to the store. The store reads and writes SQL Server in serializable
 * transactions and adds an audit log row for each change. Concurrency is optimistic: each row's
 * version is a SHA-256 hash of its column values, sent with the list and compared again before any
 * update or delete.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;
namespace BrivoVel.Server;

internal sealed class PalletCardService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config) {
 private FormMenu _menu=menu;private ErpIdentityService _identities=identities;private ErpDatabaseSettings _settings=settings;private Microsoft.Extensions.Configuration.IConfiguration _config=config;
 /// <summary>
 /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is true.
 /// </summary>
 private bool Demo=>!_settings.Configured||_config.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Combines the active user id, company id and company number; List hands it to the client, and
 /// writes compare it so a batch prepared under another user or company gets 409.
 /// </summary>
 private string Scope=>$"{_menu.AktifKullanici!.Id}:{_menu.AktifSirket!.Id}:{_menu.SirketNo}";
 /// <summary>
 /// A new store is built on every access, so it always reads the menu's current company.
 /// </summary>
 private PalletCardStore Store=>new(_menu,_settings);
 /// <summary>
 /// In demo only "Oku" is granted, and the menu is not loaded. Otherwise a missing user or a
 /// company the user may not use throws at once, and only the operation check returns false.
 /// </summary>
 private async Task<bool> Permission(string operation,CancellationToken ct){if(Demo)return operation=="Oku";await _menu.YukleAsync(ct);var user=_menu.AktifKullanici??throw new ErpAccessDeniedException();if(!await _identities.CanUseCompanyAsync(user,_menu.SirketNo,ct))throw new ErpAccessDeniedException();return await _identities.CustomerPermission(user,operation,ct,"8-1-1");}
 private async Task Demand(string operation,CancellationToken ct){if(!await Permission(operation,ct))throw new ErpAccessDeniedException();}
 private void WriteScope(string scope){if(Demo)throw new CardRuleException("Örnek ortamda kayıt kapalıdır.",409);if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.",409);}
 /// <summary>
 /// Update requires both Ekle and Duzenle; since &amp;&amp; short-circuits, Duzenle is checked only
 /// when Ekle is granted. In demo the list is empty and the scope is "demo".
 /// </summary>
 internal async Task<object> List(CancellationToken ct){await Demand("Oku",ct);var add=await Permission("Ekle",ct);return new{schema=new{connectionName="FormPaletler",tableName="Paletler"},cards=Demo?new List<Dictionary<string,object?>>():await Store.List(ct),scope=Demo?"demo":Scope,demo=Demo,authorization=new{create=add,update=add&&await Permission("Duzenle",ct),delete=await Permission("Cikar",ct)}};}
 /// <summary>
 /// Ekle is demanded for every batch, even one holding only edits; Duzenle is demanded only when
 /// some item has a positive Id (Id 0 means insert).
 /// </summary>
 internal async Task<object> Save(PalletCardBatch batch,CancellationToken ct){await Demand("Oku",ct);await Demand("Ekle",ct);WriteScope(batch.Scope);PalletCards.Validate(batch);if(batch.Items.Any(i=>i.Id>0))await Demand("Duzenle",ct);var ids=await Store.Save(batch,ct);return new{ids};}
 internal async Task<object> Delete(PalletCardDelete input,CancellationToken ct){await Demand("Oku",ct);await Demand("Cikar",ct);WriteScope(input.Scope);return await Store.Delete(input,ct);}
}
internal static class PalletCardEndpoints {internal static void Map(WebApplication app){app.MapGet("/api/pallet-cards",(PalletCardService s,CancellationToken ct)=>Result(()=>s.List(ct)));app.MapPost("/api/pallet-cards/batch",(PalletCardBatch input,PalletCardService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));app.MapPost("/api/pallet-cards/delete",(PalletCardDelete input,PalletCardService s,CancellationToken ct)=>Result(()=>s.Delete(input,ct)));}
 /// <summary>
 /// Maps known failures to problem responses: rule errors keep their own status, access denied
 /// gives 403, a missing company 409, and SQL errors 503 with the error number. Any other exception
 /// passes through.
 /// </summary>
 private static async Task<IResult> Result(Func<Task<object>> action){try{return Results.Ok(await action());}catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Palet kartı işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException e){return Results.Problem(title:$"Palet kartı işlemi tamamlanamadı (SQL {e.Number}). İşlem geri alındı.",statusCode:503);}}
}
internal sealed class PalletCardStore(FormMenu menu,ErpDatabaseSettings settings) {
 /// <summary>
 /// The aliases set the dictionary keys that Version hashes and that Save compares with input.Code.
 /// </summary>
 private FormMenu _menu=menu;private ErpDatabaseSettings _settings=settings;private const string Columns="PaletId id,Kodu code,Adi name,AlisFiyati purchasePrice,SatisFiyati salePrice";
 /// <summary>
 /// Every key except "version" is serialized to JSON, hashed and hex-encoded. List and Row must
 /// produce identical values for the same row, or every save would fail with 409.
 /// </summary>
 private static string Version(Dictionary<string,object?> row)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(row.Where(p=>p.Key!="version").ToDictionary(p=>p.Key,p=>p.Value)))));
 private Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction? t,string sql,CancellationToken ct,params(string name,object? value)[] args)=>SqlRowReader.Read(c,t,sql,_settings.CommandTimeoutSeconds,ct,args);
 /// <summary>
 /// UPDLOCK and HOLDLOCK keep the row locked until commit. A missing row or one belonging to
 /// another company throws access denied rather than a not-found error.
 /// </summary>
 private async Task<Dictionary<string,object?>> Row(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)=>(await Read(c,t,$"SELECT {Columns} FROM dbo.PaletKartlari WITH(UPDLOCK,HOLDLOCK) WHERE PaletId=@id AND SirketKodu=@company",ct,("@id",id),("@company",_menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
 /// <summary>
 /// The version is computed before prices become invariant strings (12.50m becomes "12.50"), so it
 /// hashes the same decimals that Row returns.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct){await using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var rows=await Read(c,null,$"SELECT {Columns} FROM dbo.PaletKartlari WHERE SirketKodu=@company ORDER BY Kodu,PaletId",ct,("@company",_menu.SirketNo));foreach(var row in rows){row["version"]=Version(row);foreach(var key in new[]{"purchasePrice","salePrice"}){var val=row[key];if(val is decimal d)row[key]=d.ToString(CultureInfo.InvariantCulture);}}return rows;}
 internal async Task<int[]> Save(PalletCardBatch batch,CancellationToken ct){await using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // Code uniqueness is checked only for new cards or changed codes; PaletId<>@id excludes the card
  // itself, and for Id 0 it excludes nothing. Any exception here leaves the transaction
  // uncommitted, so the whole batch rolls back.
  var schema=await SqlRecordSchema.Read(c,t,"PaletKartlari",_settings.CommandTimeoutSeconds,ct);var ids=new List<int>();foreach(var input in batch.Items){var current=input.Id>0?await Row(c,t,input.Id,ct):null;if(current!=null&&Version(current)!=input.Version)throw new CardRuleException("Palet kartı değişti. Listeyi yenileyin.",409);if(current==null||!Equals(current["code"],input.Code)){var dup=await Read(c,t,"SELECT TOP(1) PaletId FROM dbo.PaletKartlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND PaletId<>@id",ct,("@company",_menu.SirketNo),("@code",input.Code),("@id",input.Id));if(dup.Count>0)throw new CardRuleException("Bu kodlu palet kartı zaten kayıtlı. Kodunu değiştirin.",409);}
  // Returned ids follow the batch item order, and each item gets one log row.
  var values=PalletCards.Values(input);if(input.Id==0)values["SirketKodu"]=_menu.SirketNo;SqlRecordSchema.Validate(schema,values,input.Id==0);var id=await SqlRecordWriter.Write(c,t,"PaletKartlari","PaletId",input.Id,values,_settings.CommandTimeoutSeconds,ct);ids.Add(id);await Log(c,t,id,input.Id==0,false,ct);}await t.CommitAsync(ct);return ids.ToArray();}
 /// <summary>
 /// Degistirme is set only when the call is neither an add nor a delete.
 /// </summary>
 private Task<int> Log(SqlConnection c,SqlTransaction t,int id,bool add,bool delete,CancellationToken ct)=>SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Paletler",["Details"]="Web App · Palet kartı · ID: "+id,["KullaniciId"]=_menu.AktifKullanici!.Id,["KullaniciAdiSoyadi"]=_menu.AktifKullanici.DisplayName+" · Web App",["SirketKodu"]=_menu.SirketNo,["ModuleNo"]=8,["ProgramNo"]=1,["KayitId"]=id,["Ekleme"]=add,["Degistirme"]=!add&&!delete,["Silme"]=delete},_settings.CommandTimeoutSeconds,ct);
 /// <summary>
 /// The delete is refused when any foreign key on the table has a delete action other than 0 (NO
 /// ACTION). SQL error 547 (constraint conflict) becomes 409, and an affected count other than 1
 /// fails before any log row is written.
 /// </summary>
 internal async Task<object> Delete(PalletCardDelete input,CancellationToken ct){if(input.Id<=0)throw new CardRuleException("Silinecek palet kartını seçin.",400);await using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var current=await Row(c,t,input.Id,ct);if(Version(current)!=input.Version)throw new CardRuleException("Palet kartı değişti. Listeyi yenileyin.",409);var keys=await Read(c,t,"SELECT name FROM sys.foreign_keys WHERE referenced_object_id=OBJECT_ID('dbo.PaletKartlari') AND delete_referential_action<>0",ct);if(keys.Count>0)throw new CardRuleException("Palet kartının otomatik bağlı kayıt silme ilişkisi var; kaynak davranışı korunamadığından silme uygulanmadı.",409);await using var cmd=new SqlCommand("DELETE dbo.PaletKartlari WHERE PaletId=@id AND SirketKodu=@company",c,t){CommandTimeout=_settings.CommandTimeoutSeconds};cmd.Parameters.AddWithValue("@id",input.Id);cmd.Parameters.AddWithValue("@company",_menu.SirketNo);try{if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Palet kartı silinemedi.",409);}catch(SqlException e)when(e.Number==547){throw new CardRuleException("Veritabanında bağlı kayıt ilişkisi nedeniyle palet kartı silinemedi.",409);}await Log(c,t,input.Id,false,true,ct);await t.CommitAsync(ct);return new{id=input.Id};}
}
