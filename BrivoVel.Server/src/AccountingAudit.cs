/*
 * Serves the accounting audit screen over three HTTP endpoints: options, run and note. Each live
 * call first goes through Access, which yields a BankContext and a flag for showing hidden
 * documents. Run checks the request, loads a year snapshot through AccountingAuditStore inside a
 * serializable transaction and runs MuhasebeDenetimMotoru on it. It returns the result flattened
 * by Wire. Options and Run hand the client a scope hash, and Note refuses to save unless the same
 * hash comes back. Result turns the known exceptions into problem responses.
 */
using System.Collections;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.FileProviders;
using BrivoVel.Application;
using BrivoVel.Application.AccountingAudit;

namespace BrivoVel.Server;
internal sealed record AccountingAuditRequest(int Year, int[] Months, bool IncludeCancelled = false);
internal sealed record AccountingAuditNote(string Scope, string Module, int Id, string Expected, string Note);
internal sealed class AccountingAuditService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set.
    /// </summary>
    internal bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Access throws in demo mode, so only Options can answer there.
    /// </summary>
    internal async Task<(BankContext Context, bool Hidden)> Access(string program, CancellationToken ct, bool requireAmounts = true)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek rapor işlemleri kapalıdır.",409);
        await menu.YukleAsync(ct);
        var u=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(u,menu.SirketNo,ct)||!await identities.CustomerPermission(u,"Oku",ct,program))throw new ErpAccessDeniedException();
        using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Exactly one user row must exist. The amount lock applies only when requireAmounts is set
        // and the user is not admin. A database null fails the bool pattern and counts as
        // unlocked.
        var row=await SqlRowReader.Read(c,null,"SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",u.Id)); if(row.Count!=1||requireAmounts&&!u.Admin&&row[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool locked&&locked)throw new ErpAccessDeniedException();
        // Hidden documents are shown to admins or when GizliBelgeKullanimi is true; null counts as
        // false.
        return(new(menu.SirketNo,menu.AktifSirket.Id,u.Id,u.DisplayName,await identities.CustomersAsync(u,menu.SirketNo,ct,program)),u.Admin||row[0]["GizliBelgeKullanimi"] is bool b&&b);
    }
    /// <summary>
    /// Hashes company, company id and user id with SHA-256 into hex, so the same session always
    /// gives the same string for Note to compare.
    /// </summary>
    internal static string Scope(BankContext c)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{c.Company,c.CompanyId,c.UserId})));
    /// <summary>
    /// 1753 is the lowest year SQL Server datetime accepts. Duplicate months pass here and are
    /// removed by Distinct in Run.
    /// </summary>
    internal static void Validate(AccountingAuditRequest r){if(r.Year<1753||r.Year>9998||r.Months==null||r.Months.Length==0||r.Months.Any(m=>m is<1 or>12))throw new ArgumentException("Geçerli bir yıl ve en az bir ay seçin.");}
    /// <summary>
    /// The demo branch returns before Access.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) { if(Demo)return new{scope="demo",demo=true,year=DateTime.Today.Year,company="Örnek ortam"}; var(c,_)=await Access("13-2-10",ct); return new{scope=Scope(c),demo=false,year=DateTime.Today.Year,company=c.Company}; }
    internal async Task<object> Run(AccountingAuditRequest input,CancellationToken ct)
    {
        Validate(input);var (c,showHidden)=await Access("13-2-10",ct);using var conn=menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);
        // Serializable isolation keeps the snapshot consistent. Lock conflicts surface as SQL
        // errors 1205 or 1222, which Result maps to 409.
        using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var watch=System.Diagnostics.Stopwatch.StartNew();var snapshot=await new AccountingAuditStore(conn,tx,c,settings.CommandTimeoutSeconds,showHidden).Load(input.Year,ct);
        // The commit comes after the engine finishes. If anything throws first, disposing the
        // uncommitted transaction rolls it back.
        ct.ThrowIfCancellationRequested();var result=new MuhasebeDenetimMotoru().Calistir(snapshot,new DenetimFiltre{Yil=input.Year,Aylar=input.Months.Distinct().ToList(),SirketKodu=c.Company,IptalKayitlariniDaKontrolEt=input.IncludeCancelled});result.Sure=watch.Elapsed;await tx.CommitAsync(ct);
        // Keys are visible KasaFisleri IDs as invariant strings, with a null KasaId becoming 0. A
        // repeated ID would make ToDictionary throw.
        return new{scope=Scope(c),result=Wire(result),kasaTutarlar=snapshot.KasaFisleri.Where(k=>snapshot.Visible("KasaFisleri",k.ID)).ToDictionary(k=>k.ID.ToString(System.Globalization.CultureInfo.InvariantCulture),k=>k.KasaId??0)};
    }
    internal async Task<object> Note(AccountingAuditNote input,CancellationToken ct)
    {
        var(c,showHidden)=await Access("13-2-10",ct);if(input.Scope!=Scope(c))throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
        // The length check runs after Trim, so surrounding spaces do not count. A blank note
        // becomes null.
        string? note=string.IsNullOrWhiteSpace(input.Note)?null:input.Note.Trim();if(note?.Length>500)throw new ArgumentException("Denetim notu en fazla 500 karakter olmalıdır.");
        using var conn=menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // RollbackAsync gets no token so it still runs after cancellation.
        try{await new AccountingAuditStore(conn,tx,c,settings.CommandTimeoutSeconds,showHidden).Note(input.Module,input.Id,input.Expected,note,ct);await tx.CommitAsync(ct);return new{saved=true};}catch{await tx.RollbackAsync();throw;}
    }
    /// <summary>
    /// Decimals become invariant strings, for example 1234.50m gives "1234.50", keeping scale in
    /// JSON. Strings are matched before IEnumerable, and dictionaries before sequences. Any other
    /// non-primitive, non-enum object becomes a dictionary of its public property values, built
    /// recursively.
    /// </summary>
    internal static object? Wire(object? value)=>value switch{null=>null,decimal d=>d.ToString(System.Globalization.CultureInfo.InvariantCulture),string or DateTime or TimeSpan or bool=>value,IDictionary dict=>dict.Keys.Cast<object>().ToDictionary(k=>Convert.ToString(k,System.Globalization.CultureInfo.InvariantCulture)!,k=>Wire(dict[k])),IEnumerable seq=>seq.Cast<object>().Select(Wire).ToArray(),_=>value.GetType().IsPrimitive||value.GetType().IsEnum?value:value.GetType().GetProperties().ToDictionary(p=>p.Name,p=>Wire(p.GetValue(value)))};
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/accounting-audit",(AccountingAuditService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
        app.MapPost("/api/accounting-audit/run",(AccountingAuditRequest r,AccountingAuditService s,CancellationToken ct)=>Result(()=>s.Run(r,ct)));
        app.MapPost("/api/accounting-audit/note",(AccountingAuditNote r,AccountingAuditService s,CancellationToken ct)=>Result(()=>s.Note(r,ct)));
    }
    /// <summary>
    /// The SqlException filtered on 1205 or 1222 must stay before the general SqlException catch.
    /// ArgumentException covers Validate and the note length check.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try{return TypedResults.Ok(await action());}
        catch(ErpAccessDeniedException){return TypedResults.Problem(title:"Rapor veya seçilen belge kapsamı için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return TypedResults.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(CardRuleException ex){return TypedResults.Problem(title:ex.Message,statusCode:ex.Status);}
        catch(ArgumentException ex){return TypedResults.Problem(title:ex.Message,statusCode:400);}
        catch(SqlException ex) when(ex.Number is 1205 or 1222){return TypedResults.Problem(title:"Kayıtlar eşzamanlı değişiyor. Yeniden deneyin.",statusCode:409);}
        catch(SqlException){return TypedResults.Problem(title:"Rapor işlemi tamamlanamadı. ERP şemasını kontrol edin; kayıt değişiklikleri geri alındı.",statusCode:503);}
    }
}
