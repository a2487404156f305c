/*
 * Serves tax-code and tax-office lists over HTTP, using a hashed version to detect concurrent
 * changes. A list call returns the rows, a SHA-256 version of them and the caller's add, edit and
 * delete flags, and every write must send that version back. TaxCodeStore builds its reads from a
 * TaxCodeMode. Its Mutate method re-reads the rows under a serializable, locked transaction and
 * rejects a stale version with 409. It then deletes one row, or inserts and updates the given
 * changes or the built-in defaults, and logs each write. Permission checks come in as a callback
 * that runs inside that transaction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Scope and company feed the version hash, so a version taken under another user or company never
/// matches.
/// </summary>
internal sealed class TaxCodeStore(SqlConnection c, string company, int timeout, string scope, TaxCodeMode mode)
{
    /// <summary>
    /// Only withholding tables filter by company, and rows with a null SirketKodu are included;
    /// other modes read the whole table.
    /// </summary>
    private string Predicate => mode.Withholding ? " WHERE (SirketKodu=@company OR SirketKodu IS NULL)" : "";
    /// <summary>
    /// Exemption tables expose three flags, and the other modes alias two columns as First and
    /// Second plus Account. Inside a transaction, UPDLOCK,HOLDLOCK keeps the read rows locked until
    /// commit; ORDER BY Id keeps the hash stable.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct) =>
        SqlRowReader.Read(c,tx,"SELECT Id id,Kodu,Adi,"+(mode.Exemption?"TamIstisna,IhracKayitli,OzelMatrah":$"[{mode.First}] [First],[{mode.Second}] [Second],[{mode.Account}] Account,"+(mode.Withholding?"["+mode.PayableAccount+"] PayableAccount,SirketKodu":"Stopaj"))+" FROM dbo.["+mode.Table+"] "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK) ")+Predicate+" ORDER BY Id",timeout,ct,("@company",company));
    /// <summary>
    /// Any edited value, added or removed row, or change of scope yields a different hex string.
    /// </summary>
    internal string Version(IEnumerable<Dictionary<string,object?>> rows) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { scope, company, kind=mode.Key, rows }))));
    internal async Task Mutate(string version, TaxCodeChange[]? changes, int? deleteId, bool defaults, int user, string name, Func<SqlTransaction,string,Task> authorize, CancellationToken ct)
    {
        // Plain saves reject an empty array, a null entry, a negative Id or a repeated positive
        // Id. Two changes with Id 3 fail, but several Id 0 inserts pass; deletes and imports skip
        // this check.
        if(!defaults && !deleteId.HasValue && (changes is null || changes.Length == 0 || changes.Any(r=>r is null || r.Id < 0) || changes.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1))) throw new ArgumentException("Kaydedilecek vergi satırları geçersiz.");
        var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            await authorize(tx,"Oku");
            var rows=await Read(tx,ct);
            // Recomputed from the locked rows, so an edit made by anyone since the list call fails
            // here before anything is written.
            if(Version(rows)!=version) throw new CardRuleException("Vergi kodları veya kullanıcı/şirket kapsamı değişti. Listeyi yenileyin.",StatusCodes.Status409Conflict);
            if(deleteId.HasValue)
            {
                await authorize(tx,"Cikar");
                // The target must be among the rows this mode's predicate shows, or nothing is
                // deleted.
                _=rows.SingleOrDefault(r=>Convert.ToInt32(r["id"])==deleteId.Value)??throw new CardRuleException("Vergi kodu bulunamadı.",StatusCodes.Status409Conflict);
                await Execute(deleteId.Value);
                await tx.CommitAsync(ct);
                return;
            }
            // Defaults are matched to existing rows by Kodu. A match with Id 7 becomes an update
            // of 7, while no match leaves FirstOrDefault at 0, meaning insert.
            if(defaults) changes=TaxCodeRules.Defaults(mode).Select(r=>r with{Id=rows.Where(x=>Convert.ToString(x["Kodu"])==r.Kodu).Select(x=>Convert.ToInt32(x["id"])).FirstOrDefault()}).ToArray();
            if(changes!.Any(r=>r.Id==0)) await authorize(tx,"Ekle");
            if(changes!.Any(r=>r.Id>0)) await authorize(tx,"Duzenle");
            // A withholding import also deletes an existing row coded 650, which needs delete
            // right.
            if(defaults && mode.Withholding && rows.FirstOrDefault(r=>Convert.ToString(r["Kodu"])=="650") is { } obsolete){await authorize(tx,"Cikar");await Execute(Convert.ToInt32(obsolete["id"]));}
            var schema=await SqlRecordSchema.Read(c,tx,mode.Table,timeout,ct);
            foreach(var row in changes!)
            {
                var old=rows.SingleOrDefault(r=>Convert.ToInt32(r["id"])==row.Id);
                if(row.Id>0 && old is null) throw new CardRuleException("Vergi kodu silinmiş veya şirket kapsamı dışında.",StatusCodes.Status409Conflict);
                // Runs only for new rows or changed codes. It searches the whole table without the
                // company predicate, excluding the row's own Id; a hit returns 400.
                if(!defaults && (old is null || Convert.ToString(old["Kodu"])!=(row.Kodu??""))){var duplicateTable=mode.Table;var duplicates=await SqlRowReader.Read(c,tx,"SELECT TOP(1) Id FROM dbo.["+duplicateTable+"] WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code"+(old is null?"":" AND Id<>@id"),timeout,ct,("@code",row.Kodu??""),("@id",row.Id));if(duplicates.Count>0) throw new CardRuleException(row.Kodu+" Kodlu "+mode.Title+" Zaten Kayıtlı Lütfen Kodunu Değiştirin!",400);}
                // Checked against the schema read once above; Id 0 marks an insert.
                var values=TaxCodeRules.Values(mode,row,row.Id==0,company,defaults);SqlRecordSchema.Validate(schema,values,row.Id==0);
                var id=await SqlRecordWriter.Write(c,tx,mode.Table,"Id",row.Id,values,timeout,ct);
                await Record(id,row.Id==0);
            }
            await tx.CommitAsync(ct);
        }
        finally{if(tx is not null)await tx.DisposeAsync();}
        // Deletes share the transaction and are logged as deletions.
        async Task Execute(int id){await using var q=new SqlCommand("DELETE dbo.["+mode.Table+"] WHERE Id=@id",c,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@id",id);await q.ExecuteNonQueryAsync(ct);await Record(id,false,true);}
        // Log category and entry numbers follow the mode; the title names the action.
        async Task Record(int id,bool add,bool delete=false)=>await ErpBusinessLog.Write(c,tx,timeout,company,user,name,mode.Exemption?16:2,mode.Exemption?501:mode.Withholding?4:5,id,mode.Title+" · "+(delete?"Silme":add?"Ekleme":"Düzeltme"),add,ct,delete);
    }
}

internal sealed class TaxOfficeService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo holds when no database is configured or Platform:ForceDemo is set.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}:tax-offices";
    private async Task<bool> Permission(string field,CancellationToken ct)
    {
        // Demo grants reading only, so List reports every flag false and Write refuses.
        if(Demo) return field=="Oku";
        await menu.YukleAsync(ct);var user=menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Company access must pass before the per-field customer permission is asked.
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user,field,ct,"48-002");
    }
    private async Task Demand(string field,CancellationToken ct){if(!await Permission(field,ct))throw new ErpAccessDeniedException();}
    private TaxOfficeStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds,Scope);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku",ct); if(Demo) return new{demo=true,version="",rows=Array.Empty<object>(),permissions=new{canAdd=false,canEdit=false,canDelete=false}};
        // Reads without a transaction, so no locks are held; this version is what a later write
        // must return.
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var store=Store(c);var rows=await store.Read(null,ct);var version=store.Version(rows);
        return new{demo=false,version,rows,permissions=new{canAdd=await Permission("Ekle",ct),canEdit=await Permission("Duzenle",ct),canDelete=await Permission("Cikar",ct)}};
    }
    internal async Task<object> Write(string version,TaxOfficeChange[]? rows,int? id,bool defaults,CancellationToken ct)
    {
        // Oku passes in demo, so writes need this separate refusal.
        await Demand("Oku",ct);if(Demo)throw new ErpAccessDeniedException();
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var system=menu.SistemBaglantisiOlustur();
        // Each right Mutate asks for is checked with the open transaction and the system
        // connection's database name.
        await Store(c).Mutate(version,rows,id,defaults,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,(tx,field)=>ErpProgramAuthorization.Demand(c,tx,system.Database,menu.AktifKullanici!.Id,menu.SirketNo,"48-002",field,settings.CommandTimeoutSeconds,ct),ct);
        return new{ok=true};
    }
}

internal static class TaxOfficeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/tax-offices",(TaxOfficeService s,CancellationToken ct)=>Result(()=>s.List(ct)));
        // Save sends rows, delete only an Id, and import neither, setting defaults.
        app.MapPost("/api/tax-offices/save",(TaxOfficeSave i,TaxOfficeService s,CancellationToken ct)=>Result(()=>s.Write(i.Version,i.Rows,null,false,ct)));
        app.MapPost("/api/tax-offices/delete",(TaxOfficeCommand i,TaxOfficeService s,CancellationToken ct)=>Result(()=>s.Write(i.Version,null,i.Id,false,ct)));
        app.MapPost("/api/tax-offices/import",(TaxOfficeCommand i,TaxOfficeService s,CancellationToken ct)=>Result(()=>s.Write(i.Version,null,null,true,ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Rule failures keep their own status, bad input gives 400, denied access 403, a missing
        // company 409, and any SQL error 409 with its number.
        try{return Results.Ok(await action());}catch(ArgumentException ex){return Results.BadRequest(new{message=ex.Message});}
        catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Vergi daireleri işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException ex){return Results.Problem(title:"Web App · Vergi daireleri işlemi geri alındı (SQL "+ex.Number+"). Listeyi yenileyin.",statusCode:409);}
    }
}
