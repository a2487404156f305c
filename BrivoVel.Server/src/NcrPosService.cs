/*
 * Provides HTTP endpoints that move data between the ERP and NCR cash registers: reading sales
 * logs through the retail agent queue, listing or posting the parsed movements, and exporting card
 * and price files to a register. Every operation first builds the user's access context, then
 * opens a company SQL connection and hands the data work to an NcrPosStore. Reading and exporting
 * run asynchronously as queued jobs for a local agent on the chosen machine. List accepts only a
 * completed read job whose location, version and file names match the request. Validate and
 * Complete recheck queued jobs; for file jobs, Validate rebuilds the export and compares its hash,
 * so changed cards or prices block delivery.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrivoVel.Server;

/// <summary>
/// Scope must equal the current session scope, or Check rejects the request. Location and Version
/// also select the read job that List will accept.
/// </summary>
sealed internal record NcrOptions(string Scope, int Location, string Version, DateTime Start, DateTime End, string[] Types, bool Merge = false, bool Barcode = true, string Vat1 = "ZZ001", string Vat10 = "ZZ002", string Vat20 = "ZZ003");

sealed internal class NcrPosService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, RetailAgentQueue queue)
{
    /// <summary>
    /// Serves as the permission program in Access and is stamped on every job; Validate and
    /// Complete reject jobs that carry another value.
    /// </summary>
    const string Program = "10-2-3";
    /// <summary>
    /// Refuses with 409 when ERP settings are missing or demo mode is forced. Otherwise it needs an
    /// active user, access to the selected company and "Oku" permission on Program. The returned
    /// context carries the session scope, the display name, the default department (empty when
    /// null) and the customer access scope.
    /// </summary>
    async Task<RetailLabelContext> Access(CancellationToken ct) { if(!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("NCR aktarımı ERP bağlantısı ve şirket seçimi gerektirir.", 409); await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException(); bool allowed = await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)&&await identities.CustomerPermission(user,"Oku",ct,Program); if(!allowed)throw new ErpAccessDeniedException(); var scope=new RetailAgentScope(user.Id,menu.AktifSirket.Id,menu.SirketNo); string operatorName=user.DisplayName; string department=user.DefaultDepartmentCode??""; var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct); return new RetailLabelContext(scope,operatorName,department,access,Program); }
    /// <summary>
    /// Disposes the connection when opening fails, so a caller only ever receives, and owns, an
    /// open connection.
    /// </summary>
    async Task<SqlConnection> Connection(CancellationToken ct) { var c = menu.SirketBaglantisiOlustur(); try { await c.OpenAsync(ct); return c; } catch { c.Dispose(); throw; } }
    NcrPosStore Store(SqlConnection c, RetailLabelContext context) => new(c, context, settings.CommandTimeoutSeconds);
    static string Scope(RetailLabelContext c) => RetailLabelService.Scope(c);
    /// <summary>
    /// Checks run in order: options present, store validation, then scope. A client whose user or
    /// company session changed gets a 409.
    /// </summary>
    static void Check(NcrRequest input, RetailLabelContext context) { if(input.Options is null) throw new ArgumentException("NCR işlem seçenekleri gerekli."); NcrPosStore.Validate(input.Options); if(input.Options.Scope!=Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409); }
    /// <summary>
    /// Offers only machines whose agent supports NCR transfer, and today's date as yyyy-MM-dd for
    /// the date pickers.
    /// </summary>
    internal async Task<object> Open(CancellationToken ct){ var context=await Access(ct); await using var c=await Connection(ct); string scope=Scope(context); return new{Scope=scope,Locations=await Store(c,context).Locations(ct),Machines=queue.Machines(context.Scope).Where(m=>m.NcrTransfer),Date=DateTime.Today.ToString("yyyy-MM-dd")}; }
    /// <summary>
    /// Accepts only absolute paths: a drive letter plus a slash, such as "C:\Logs", or a UNC share
    /// such as "\\srv\pos". A relative path like "logs\ncr" fails.
    /// </summary>
    static void PathRequired(string path,string title){ if(!Regex.IsMatch(path,@"^(?:[A-Za-z]:[\\/]|\\\\[^\\]+\\[^\\]+)"))throw new ArgumentException(title+" için kasa POS tanımındaki tam klasör yolunu düzenleyin."); }
    /// <summary>
    /// SingleOrDefault throws if two NCR machines share the name. The job's files are empty raw
    /// placeholders named from the date range, and location and version are stored so List can
    /// match them later.
    /// </summary>
    internal async Task<object> Read(NcrRequest input,CancellationToken ct){ var context=await Access(ct); Check(input,context); if(input.RequestId==Guid.Empty)throw new ArgumentException("İşlem kimliği gerekli."); var machine=queue.Machines(context.Scope).SingleOrDefault(m=>m.NcrTransfer&&m.Name==input.Machine)??throw new CardRuleException("NCR destekli yerel kasa servisi bağlı değil. Yerel servisi güncelleyin.",409); await using var c=await Connection(ct); var location=await Store(c,context).Location(input.Options.Location,input.Options.Version,null,ct); PathRequired(NcrPosStore.S(location,"NcrDosyaYolu"),"NCR log okuma"); var files=NcrPosRules.FileNames(input.Options.Start,input.Options.End).Select(name=>new RetailAgentFile(name,Array.Empty<byte>(),"raw")).ToArray(); var job=await queue.Enqueue(new(Guid.NewGuid(),context.Scope,Program,"ncr-read",machine.Name,"",NcrPosStore.S(location,"NcrDosyaYolu"),files,0,0,"",input.RequestId.ToString("N"),false,Hash(input),input.Options.Version,input.Options.Location,false,""),ct); return RetailAgentQueue.Status(job); }
    /// <summary>
    /// A mismatch in kind, state, location, version or the exact sequence of file names forces a
    /// fresh read. With execute set, the company's e-archive flag is read and Execute gets a
    /// callback that re-runs Access. That callback throws when the scope changed, or when the
    /// access differs both by Equals and by its JSON form.
    /// </summary>
    internal async Task<object> List(NcrRequest input,bool execute,CancellationToken ct){ var context=await Access(ct); Check(input,context); await using var c=await Connection(ct); var store=Store(c,context); var location=await store.Location(input.Options.Location,input.Options.Version,null,ct); var job=await queue.Get(context.Scope,input.Job,ct); if(job.Program!=Program||job.Kind!="ncr-read"||job.State!="completed"||job.Variant!=input.Options.Location||job.SourceVersion!=input.Options.Version||!job.Files.Select(f=>f.Name).SequenceEqual(NcrPosRules.FileNames(input.Options.Start,input.Options.End)))throw new CardRuleException("NCR dosyalarını bu tarih ve lokasyonla yeniden listeleyin.",409); var movements=store.Parse(job,location,input.Options); if(!execute)return await store.List(movements,input.Options,ct); await using var sys=menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct); var cfg=(await SqlRowReader.Read(sys,null,"SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.Scope.CompanyId))).Single(); return await store.Execute(movements,input.Options,cfg.GetValueOrDefault("EarsivKullanicisi") is true,async token=>{var again=await Access(token); if(Scope(again)!=Scope(context)||!again.Access.Equals(context.Access)&&JsonSerializer.Serialize(again.Access)!=JsonSerializer.Serialize(context.Access))throw new ErpAccessDeniedException();},ct); }
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON serialization. Two values hash alike only when they
    /// serialize identically.
    /// </summary>
    static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Single throws when the company row is missing.
    /// </summary>
    async Task<Dictionary<string,object?>> Company(RetailLabelContext context,CancellationToken ct){ await using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var rows=await SqlRowReader.Read(c,null,"SELECT SirketKodu,SatisFiyatListesiTipi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.Scope.CompanyId)); return rows.Single(); }
    /// <summary>
    /// A preview decodes the first prepared file as ASCII. A run needs a request id, an NCR-capable
    /// machine and an absolute outgoing path. The job keeps the serialized request and a hash of
    /// the files, which Validate reads back later.
    /// </summary>
    internal async Task<object> Export(NcrRequest input,bool run,CancellationToken ct){ var context=await Access(ct); Check(input,context); await using var c=await Connection(ct); var store=Store(c,context); var location=await store.Location(input.Options.Location,input.Options.Version,null,ct); var prepared=await store.Export(input,await Company(context,ct),ct); if(!run)return new{prepared.Count,prepared.Warnings,prepared.Items,Text=Encoding.ASCII.GetString(prepared.Files[0].Content)}; if(input.RequestId==Guid.Empty||!queue.Machines(context.Scope).Any(m=>m.NcrTransfer&&m.Name==input.Machine))throw new CardRuleException("NCR destekli kasa bilgisayarını seçin.",409); PathRequired(NcrPosStore.S(location,"GidenDosyaYolu"),"NCR kart aktarımı"); var job=new RetailAgentJob(Guid.NewGuid(),context.Scope,Program,"files",input.Machine,"",NcrPosStore.S(location,"GidenDosyaYolu"),prepared.Files,0,0,JsonSerializer.Serialize(input),input.RequestId.ToString("N"),false,Hash(input),Hash(prepared.Files),input.Options.Location,false,""); var saved=await queue.Enqueue(job,ct); return new{Job=RetailAgentQueue.Status(saved),prepared.Count,prepared.Warnings}; }
    /// <summary>
    /// For read jobs, only the location's log path is compared with the queued directory. File jobs
    /// are re-exported from the stored request, and a different file hash returns a 409.
    /// </summary>
    internal async Task Validate(RetailAgentJob job,CancellationToken ct){ var context=await Access(ct); if(job.Scope!=context.Scope||job.Program!=Program||job.Kind!="ncr-read"&&job.Kind!="files")throw new ErpAccessDeniedException(); await using var c=await Connection(ct); var store=Store(c,context); if(job.Kind=="ncr-read") { var location=await store.Location(job.Variant,job.SourceVersion,null,ct); if(NcrPosStore.S(location,"NcrDosyaYolu")!=job.Directory)throw new CardRuleException("Kasa log yolu değişti.",409); return; } var request=JsonSerializer.Deserialize<NcrRequest>(job.QueueVersion)??throw new ArgumentException("NCR iş tanımı geçersiz."); Check(request,context); var prepared=await store.Export(request,await Company(context,ct),ct); if(Hash(prepared.Files)!=job.SourceVersion)throw new CardRuleException("Kartlar veya fiyatlar değişti. Yeniden hazırlayın.",409);}
    /// <summary>
    /// Read jobs need no completion step; only file jobs reach CompleteExport.
    /// </summary>
    internal async Task Complete(RetailAgentJob job,CancellationToken ct){ var context=await Access(ct); if(job.Scope!=context.Scope||job.Program!=Program)throw new ErpAccessDeniedException(); if(job.Kind=="ncr-read")return; if(job.Kind!="files")throw new ErpAccessDeniedException(); await using var c=await Connection(ct); await Store(c,context).CompleteExport(job,ct); }
    /// <summary>
    /// The unsigned cast makes the check match only 207 and 208, because smaller numbers wrap to
    /// large values. Those two and 4121 are reported as a 409 that asks the user to run the
    /// database update.
    /// </summary>
    static Task<IResult> Result(Func<Task<object>> action) => RetailAgentService.Result(async()=>{ try { return await action(); } catch (SqlException ex) when ((uint)(ex.Number - 207) <= 1 || ex.Number == 4121) { throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409); } });
    /// <summary>
    /// List and Export each serve two routes: list and preview return results only, while execute
    /// and export post movements or queue files.
    /// </summary>
    internal static void Map(WebApplication app){ app.MapGet("/api/ncr-pos",(NcrPosService s,CancellationToken ct)=>Result(()=>s.Open(ct))); app.MapPost("/api/ncr-pos/read",(NcrRequest input,NcrPosService s,CancellationToken ct)=>Result(()=>s.Read(input,ct))); app.MapPost("/api/ncr-pos/list",(NcrRequest input,NcrPosService s,CancellationToken ct)=>Result(()=>s.List(input,false,ct))); app.MapPost("/api/ncr-pos/execute",(NcrRequest input,NcrPosService s,CancellationToken ct)=>Result(()=>s.List(input,true,ct))); app.MapPost("/api/ncr-pos/preview",(NcrRequest input,NcrPosService s,CancellationToken ct)=>Result(()=>s.Export(input,false,ct))); app.MapPost("/api/ncr-pos/export",(NcrRequest input,NcrPosService s,CancellationToken ct)=>Result(()=>s.Export(input,true,ct))); }
}
