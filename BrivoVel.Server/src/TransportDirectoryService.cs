/*
 * Serves list, open, save, delete-preview and delete calls for two directories, "carriers" and
 * "drivers", each mapped to one company-scoped table and one program code. Each entry point first
 * checks rights through Permission and Demand, which load the active user and company from the
 * menu and read the user's or group's row in KullaniciYetkileri unless the user is an admin or the
 * service is in demo mode. Open and DeletePreview return a SHA-256 hash of the row's JSON as a
 * version. Save and Delete recompute that hash inside a serializable transaction under update
 * locks and reject the call if it differs. Writes add a log entry in the same transaction before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class TransportDirectoryService
{
 private FormMenu _menu;
 private Microsoft.Extensions.Configuration.IConfiguration _configuration;
 private ErpDatabaseSettings _settings;
 private ErpIdentityService _identities;
 public TransportDirectoryService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.Hosting.IWebHostEnvironment? environment = null) { _menu = menu; _identities = identities; _settings = settings; _configuration = config; }
 /// <summary>
 /// True when the database settings are not configured or Platform:ForceDemo is true; a missing key
 /// binds to false.
 /// </summary>
 private bool Demo => !_settings.Configured || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(_configuration, "Platform:ForceDemo");
 /// <summary>
 /// Any kind other than the two names throws ArgumentException, so calling this also validates the
 /// kind.
 /// </summary>
 private static string Table(string kind) => kind switch { "carriers" => "TasiyiciFirma", "drivers" => "TasiyiciPersoneller", _ => throw new System.ArgumentException("Rehber türü geçersiz.") };
 private static string ProgramCode(string kind) => kind switch { "carriers" => "2-1-7", "drivers" => "2-1-8", _ => throw new System.ArgumentException("Rehber türü geçersiz.") };
 /// <summary>
 /// The hash depends on both the key order and the values, so Open and Save must read the columns
 /// through Row in the same order. A new record's empty dictionary hashes the same way in Open and
 /// in Save, so the client can send that hash back unchanged.
 /// </summary>
 private static string Version(System.Collections.Generic.Dictionary<string, object?> row) => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(row))));
 /// <summary>
 /// Every command uses the configured timeout and joins the given transaction when there is one.
 /// </summary>
 private Microsoft.Data.SqlClient.SqlCommand Command(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction? t, string sql) => new(sql, c, t) { CommandTimeout = _settings.CommandTimeoutSeconds };
 /// <summary>
 /// Returns whether the operation is allowed, but throws ErpAccessDeniedException when there is no
 /// active user or the user may not use the company.
 /// </summary>
 private async System.Threading.Tasks.Task<bool> Permission(string kind, string operation, System.Threading.CancellationToken ct)
 {
  // Table validates the kind before any database work. In demo mode only reading is allowed.
  Table(kind); if (Demo) return operation == "Oku";
  await _menu.YukleAsync(ct); var user = _menu.AktifKullanici ?? throw new ErpAccessDeniedException();
  if (!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
  if (user.Admin) return true;
  // The operation name becomes a column name; callers pass only the literals Oku, Ekle, Duzenle
  // and Cikar. A GroupId above zero selects the group's row, and a null GroupId (sent as 0)
  // selects the user's own row. The lowest Id wins.
  using var c = _menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); using var cmd = Command(c, null, $"SELECT TOP(1) [{operation}] FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id");
  // A missing row, a NULL, or any non-bool value counts as denied.
  cmd.Parameters.AddWithValue("@program", ProgramCode(kind)); cmd.Parameters.AddWithValue("@group", user.GroupId ?? 0); cmd.Parameters.AddWithValue("@user", user.Id); var v = await cmd.ExecuteScalarAsync(ct); return v is bool b && b;
 }
 private async System.Threading.Tasks.Task Demand(string kind, string operation, System.Threading.CancellationToken ct) { if (!await Permission(kind,operation,ct)) throw new ErpAccessDeniedException(); }
 /// <summary>
 /// Reads Id plus the directory's field columns for one id in the active company. Inside a
 /// transaction, UPDLOCK and HOLDLOCK keep the row locked until commit, so no other writer can
 /// change it between the version check and the write. It returns null when the id is not in this
 /// company, and callers turn that into access denied.
 /// </summary>
 private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string,object?>?> Row(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction? t,string kind,int id,CancellationToken ct){using var q=Command(c,t,$"SELECT Id,{string.Join(',',TransportDirectory.Fields(kind).Select(f=>"["+f.Key+"]"))} FROM dbo.[{Table(kind)}] WITH({(t is null?"HOLDLOCK":"UPDLOCK,HOLDLOCK")}) WHERE SirketKodu=@company AND Id=@id");q.Parameters.AddWithValue("@company",_menu.SirketNo);q.Parameters.AddWithValue("@id",id);using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))return null;var d=new Dictionary<string,object?>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);return d;}
 /// <summary>
 /// In demo mode one sample row is built: booleans are true only for Aktif, numbers are 0, and
 /// everything else is an empty string. Otherwise TOP(2001) fetches one row past the limit so an
 /// oversized list is detected; for example, 2001 rows fetched gives Count 2001 &gt; 2000, which
 /// throws instead of returning a truncated list.
 /// </summary>
 internal async Task<object> List(string kind,CancellationToken ct){await Demand(kind,"Oku",ct);var fields=TransportDirectory.Fields(kind);var rows=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object?>>();if(Demo){var d=fields.ToDictionary(f=>f.Key,f=>f.Kind=="boolean"?(object)(f.Key=="Aktif"):f.Kind is "integer" or "number"?0:"");d["id"]=1;d["Adi"]="Örnek taşıyıcı";if(kind=="carriers")d["Kodu"]="DEMO";else d["Soyadi"]="Personel";d["Plaka"]="07 DEMO 01";rows.Add(d);}else{using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=Command(c,null,$"SELECT TOP(2001) Id id,{string.Join(',',fields.Select(f=>"["+f.Key+"]"))} FROM dbo.[{Table(kind)}] WHERE SirketKodu=@company ORDER BY Id");q.Parameters.AddWithValue("@company",_menu.SirketNo);using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var d=new Dictionary<string,object?>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(d);}}if(rows.Count>2000)throw new CardRuleException("Bu rehberde 2000 üzerinde kayıt var. Sunucu sayfalaması gereklidir; liste kesilmedi.");
 // Each flag is a separate Permission call, and each call reloads the menu and, for non-admins,
 // queries the database.
 return new{rows,fields,demo=Demo,permissions=new{ekle=await Permission(kind,"Ekle",ct),duzenle=await Permission(kind,"Duzenle",ct),cikar=await Permission(kind,"Cikar",ct)}};
 }
 /// <summary>
 /// An id of 0 opens an empty row for a new record and needs Ekle; any other id needs Duzenle and
 /// must exist in this company.
 /// </summary>
 internal async Task<object> Open(string kind,int id,CancellationToken ct){await Demand(kind,"Oku",ct);if(Demo)throw new CardRuleException("Örnek ortamda taşıyıcı kaydı değiştirilmez.");await Demand(kind,id==0?"Ekle":"Duzenle",ct);using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var row=id==0?new System.Collections.Generic.Dictionary<string,object?>():await Row(c,null,kind,id,ct)??throw new ErpAccessDeniedException();return new{id,version=Version(row),row,fields=TransportDirectory.Fields(kind)};}
 /// <summary>
 /// Parse runs before the permission checks, so invalid input is reported before access is checked.
 /// </summary>
 internal async Task<object> Save(string kind,TransportSave input,CancellationToken ct){var values=TransportDirectory.Parse(kind,input);await Demand(kind,"Oku",ct);await Demand(kind,input.Id==0?"Ekle":"Duzenle",ct);if(Demo)throw new CardRuleException("Örnek ortamda kayıt kapalı.");
  using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using Microsoft.Data.SqlClient.SqlTransaction t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // A new record must carry the empty-row hash from Open; an existing record must match the hash
  // of the currently locked row.
  var row=input.Id==0?new System.Collections.Generic.Dictionary<string,object?>():await Row(c,t,kind,input.Id,ct)??throw new ErpAccessDeniedException();if(Version(row)!=input.Version)throw new CardRuleException("Kayıt değişti. Yeniden açın.");
  // For drivers, a positive OnTanimliCariId must match exactly one Cariler row in this company. A
  // value of 0 or below, or null (which converts to 0), skips the check.
  if(kind=="drivers"&&System.Convert.ToInt32(values["OnTanimliCariId"])>0){using var check=Command(c,t,"SELECT COUNT(*) FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company");check.Parameters.AddWithValue("@id",values["OnTanimliCariId"]);check.Parameters.AddWithValue("@company",_menu.SirketNo);if(System.Convert.ToInt32(await check.ExecuteScalarAsync(ct))!=1)throw new ArgumentException("Öntanımlı cari bu şirkette bulunamadı.");}
  // Kodu for carriers and TckNo for drivers must be unique per company, excluding the record
  // itself. The range lock blocks a concurrent insert of the same value until commit.
  var unique=kind=="carriers"?"Kodu":"TckNo";using(var check=Command(c,t,$"SELECT COUNT(*) FROM dbo.[{Table(kind)}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{unique}]=@value AND Id<>@id")){check.Parameters.AddWithValue("@company",_menu.SirketNo);check.Parameters.AddWithValue("@value",values[unique]);check.Parameters.AddWithValue("@id",input.Id);if(System.Convert.ToInt32(await check.ExecuteScalarAsync(ct))>0)throw new CardRuleException("Aynı "+unique+" ile kayıt var. Yeni kopya oluşturulmadı.");}
  // sys.columns gives max_length in bytes, so nvarchar and nchar are halved to get characters; for
  // example, nvarchar(50) reports 100, so a 51-character string throws. A length of -1 (max) and
  // text/ntext columns are not checked. Only string values are checked.
  using(var check=Command(c,t,"SELECT name,max_length,TYPE_NAME(system_type_id) type,scale FROM sys.columns WHERE object_id=OBJECT_ID(@table)")){check.Parameters.AddWithValue("@table","dbo."+Table(kind));using var r=await check.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))if(values.TryGetValue(r.GetString(0),out var v)&&v is string s){var max=System.Convert.ToInt32(r["max_length"]);if(max>=0&&(r.GetString(2)=="nvarchar"||r.GetString(2)=="nchar"))max/=2;if(r.GetString(2)=="text"||r.GetString(2)=="ntext")max=-1;if(max>=0&&s.Length>max)throw new System.ArgumentException(r.GetString(0)+" alanı en fazla "+max+" karakter olabilir.");}}
  // The same key list builds either an INSERT or an UPDATE, and OUTPUT INSERTED.Id returns the id
  // in both cases. Null values are sent as DBNull. The log row marks Ekleme for new records and
  // Degistirme for edits. Commit comes last, so a failure at any step leaves the transaction
  // uncommitted when it is disposed.
  using var q=Command(c,t,input.Id==0?$"INSERT dbo.[{Table(kind)}] ({string.Join(',',values.Keys.Select(k=>"["+k+"]"))},SirketKodu) OUTPUT INSERTED.Id VALUES ({string.Join(',',values.Keys.Select(k=>"@"+k))},@company)":$"UPDATE dbo.[{Table(kind)}] SET {string.Join(',',values.Keys.Select(k=>"["+k+"]=@"+k))} OUTPUT INSERTED.Id WHERE Id=@id AND SirketKodu=@company");foreach(var p in values)q.Parameters.AddWithValue("@"+p.Key,p.Value??DBNull.Value);q.Parameters.AddWithValue("@company",_menu.SirketNo);q.Parameters.AddWithValue("@id",input.Id);int id=System.Convert.ToInt32(await q.ExecuteScalarAsync(ct));using var log=Command(c,t,"INSERT dbo.Log (Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES (@date,@header,@details,@user,@name,3,0,@id,@company,@add,@edit,0)");log.Parameters.AddWithValue("@date",System.DateTime.Now);log.Parameters.AddWithValue("@header","Web App · Taşıyıcı kaydı");log.Parameters.AddWithValue("@details","Web App · "+Table(kind)+" · ID: "+id);log.Parameters.AddWithValue("@user",_menu.AktifKullanici!.Id);log.Parameters.AddWithValue("@name",_menu.AktifKullanici.DisplayName+" · Web App");log.Parameters.AddWithValue("@id",id);log.Parameters.AddWithValue("@company",_menu.SirketNo);log.Parameters.AddWithValue("@add",input.Id==0);log.Parameters.AddWithValue("@edit",input.Id>0);await log.ExecuteNonQueryAsync(ct);await t.CommitAsync(ct);return new{id}; }
 /// <summary>
 /// Finds every dbo table with a reference column for this kind; drivers accept two spellings of
 /// the column, matched case-insensitively. Each table that has any row pointing at the id is
 /// reported by name, with a HOLDLOCK so no new reference can appear before a delete commits. Q
 /// bracket-quotes the table and column names.
 /// </summary>
 private async Task<System.Collections.Generic.List<string>> DeleteLinks(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction? t,string kind,int id,System.Collections.Generic.Dictionary<string,object?> row,CancellationToken ct){var names=kind=="carriers"?new[]{"TasiyiciFirmaId"}:new[]{"TasiciPersonelId","TasiyiciPersonelId"};var links=new System.Collections.Generic.List<(string Table,string Column)>();using(var q=Command(c,t,"SELECT t.name,c.name FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name='dbo' AND c.name IN ('TasiyiciFirmaId','TasiciPersonelId','TasiyiciPersonelId')"))using(var r=await q.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))if(names.Contains(r.GetString(1),System.StringComparer.OrdinalIgnoreCase))links.Add((r.GetString(0),r.GetString(1)));var issues=new System.Collections.Generic.List<string>();foreach(var link in links){using var q=Command(c,t,"SELECT TOP(1) 1 FROM dbo."+Q(link.Table)+" WITH(HOLDLOCK) WHERE "+Q(link.Column)+"=@id");q.Parameters.AddWithValue("@id",id);if(await q.ExecuteScalarAsync(ct)!=null)issues.Add(link.Table);}
 // A driver is also in use when a carrier in this company names the driver's TckNo as its default.
 // Distinct collapses a table reported through both column spellings.
 if(kind=="drivers"&&!string.IsNullOrWhiteSpace(System.Convert.ToString(row.GetValueOrDefault("TckNo")))){using var q=Command(c,t,"SELECT TOP(1) 1 FROM dbo.TasiyiciFirma WITH(HOLDLOCK) WHERE OnTanimliTasiciPersonelKodu=@code AND SirketKodu=@company");q.Parameters.AddWithValue("@company",_menu.SirketNo);q.Parameters.AddWithValue("@code",row["TckNo"]!);if(await q.ExecuteScalarAsync(ct)!=null)issues.Add("Taşıyıcı firma öntanımlı personeli");}return issues.Distinct().ToList();}
 /// <summary>
 /// The scope string records the current user and company ids so Delete can detect a session
 /// change. canDelete is true only when no references were found.
 /// </summary>
 internal async Task<object> DeletePreview(string kind,int id,CancellationToken ct){if(id<=0)throw new System.ArgumentException("Silinecek kayıt seçin.");await Demand(kind,"Oku",ct);await Demand(kind,"Cikar",ct);using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var row=await Row(c,null,kind,id,ct)??throw new ErpAccessDeniedException();var issues=await DeleteLinks(c,null,kind,id,row,ct);return new{id,version=Version(row),scope=$"{_menu.AktifKullanici!.Id}:{_menu.AktifSirket!.Id}",title=System.Convert.ToString(row.GetValueOrDefault("Adi")),canDelete=issues.Count==0,issues};}
 /// <summary>
 /// A scope different from the one returned by the preview means the user or company has changed,
 /// so the delete is refused.
 /// </summary>
 internal async Task<object> Delete(string kind,TransportDelete input,CancellationToken ct){if(input.Id<=0)throw new System.ArgumentException("Silinecek kayıt seçin.");await Demand(kind,"Oku",ct);await Demand(kind,"Cikar",ct);if(Demo)throw new CardRuleException("Örnek ortamda silme kapalı.");if(input.Scope!=$"{_menu.AktifKullanici!.Id}:{_menu.AktifSirket!.Id}")throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yenileyin.");
  using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using Microsoft.Data.SqlClient.SqlTransaction t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // The version and the references are checked again under the transaction's locks, because the
  // preview's results may be out of date.
  var row=await Row(c,t,kind,input.Id,ct)??throw new ErpAccessDeniedException();if(Version(row)!=input.Version)throw new CardRuleException("Kayıt değişti. Silme işlemini yeniden başlatın.");var issues=await DeleteLinks(c,t,kind,input.Id,row,ct);if(issues.Count>0)throw new CardRuleException("Bu taşıyıcı kaydı kullanıldığı için silinemez: "+string.Join(", ",issues));
  // Anything other than exactly one deleted row throws, and the transaction is then disposed
  // without a commit. The logged name joins Adi and Soyadi where they are strings; a carrier has
  // no Soyadi, so only Adi is used.
  using(var q=Command(c,t,"DELETE dbo.["+Table(kind)+"] WHERE Id=@id AND SirketKodu=@company")){q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@company",_menu.SirketNo);if(await q.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kayıt silinemedi. İşlem geri alındı.");}var u=_menu.AktifKullanici;var name=string.Join(" ",new object?[]{row.GetValueOrDefault("Adi"),row.GetValueOrDefault("Soyadi")}.OfType<string>());
  // The business log entry is written through the same connection and transaction, so it commits
  // or fails together with the delete.
  await ErpBusinessLog.Write(c,t,_settings.CommandTimeoutSeconds,_menu.SirketNo,u.Id,u.DisplayName,3,0,input.Id,kind=="carriers"?"Taşıyıcı firmayı sildi":"Taşıyıcı personelini sildi",false,ct,true,null,ErpBusinessLog.Card(row.GetValueOrDefault("Kodu"),name,row.GetValueOrDefault("Aciklama")),null);
  await t.CommitAsync(ct);return new{id=input.Id};}
 /// <summary>
 /// Wraps an identifier in brackets and doubles any closing bracket; for example, a]b becomes
 /// [a]]b].
 /// </summary>
 internal static string Q(string value)=>"["+value.Replace("]","]]")+"]";
}
