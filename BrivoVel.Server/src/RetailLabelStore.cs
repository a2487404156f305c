/*
 * Manages a retail label print queue, material change lookups and printer registration in the
 * company database, and exposes retail POS and cashier endpoints that check permissions before
 * they reach the database. RetailLabelStore builds each command through Command, which binds
 * company and department from the context, and adds a material access predicate from
 * MaterialService.Scope. Deletes, print completion and printer registration each run in one
 * serializable transaction that commits on success and rolls back on any exception. Queue rows
 * carry a version token, and Delete and Complete re-read the locked row and reject it when that
 * token no longer matches. RetailPosService checks demo mode, user, company and permission before
 * it opens a connection and hands the work to RetailPosStore.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Threading.RateLimiting;


namespace BrivoVel.Server;
/// <summary>
/// Delete request for one queue row; Version is the token that Queue put on the row, and Locked
/// compares it with the row's current state.
/// </summary>
internal sealed record RetailLabelDelete(
    string Scope,
    int Id,
    string Version
);
internal sealed class RetailLabelStore(
    SqlConnection c,
    RetailLabelContext context,
    int timeout)
{
    private SqlCommand Command(
        string sql,
        SqlTransaction t = null)
    {
        SqlCommand q=new(sql,c,t) {
            CommandTimeout = timeout
        };
        q.Parameters.AddWithValue("@company", context.Scope.Company);
        q.Parameters.AddWithValue("@department", context.Department);
        return q;
    }
    /// <summary>
    /// Callers create the command with empty text first because Scope adds its own parameters to
    /// the command and returns a predicate on alias "m", which is then spliced into the final SQL.
    /// </summary>
    internal async Task<List<Dictionary<string, object>>>
        Queue(CancellationToken ct)
    {
        using SqlCommand q=Command("");
        string part=MaterialService.Scope(
            q,
            context.Access,
            "m");
        q.CommandText=
            @"SELECT e.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,b.Adi Bolum
FROM dbo.PerakendeMalzemeOtoEtiketBasim e
JOIN dbo.Malzemeler m ON m.MalzemeId=e.MalzemeId AND m.SirketKodu=e.SirketNo
JOIN dbo.Bolumler b ON b.BolumKodu=e.BolumNo AND b.SirketKodu=e.SirketNo
WHERE e.SirketNo=@company AND e.BolumNo=@department AND "+
part+
" ORDER BY e.Id";
        List<Dictionary<string, object>> result=
            await MaterialService.Read(q, ct);
        // Adds a "version" key to each row so the client can send it back with a delete or print
        // completion.
        foreach (Dictionary<string, object> row in result)row["version"] = RetailPosStore.Version(row);
        return result;
    }
    internal async Task AuthorizeMaterial(
        int id,
        CancellationToken ct)
    {
        using SqlCommand q=Command("");
        string part=MaterialService.Scope(
            q,
            context.Access,
            "m");
        q.Parameters.AddWithValue("@id", id);
        q.CommandText=
            "SELECT COUNT(*) FROM "+
            "dbo.Malzemeler m WHERE "+
            "m.MalzemeId=@id AND m.SirketKodu="+
            "@company AND "+part;
        object value=await q.ExecuteScalarAsync(ct);
        // Exactly one matching material must exist within the caller's access scope; a count of
        // zero, from a missing id or a material outside scope, is rejected.
        if(Convert.ToInt32(value)!=1)
            throw new ErpAccessDeniedException();
    }
    internal async Task<List<Dictionary<string, object>>>
        Changed(
            DateTime from,
            DateTime to,
            CancellationToken ct)
    {
        // Bounds must fit the SQL Server datetime range, and from may equal to but not exceed it.
        if(from<SqlDateTime.MinValue.Value||to>SqlDateTime.MaxValue.Value||from>to)throw new ArgumentException("Malzeme değişim tarih aralığını kontrol edin.");
        using var q=Command("");
        var location=MaterialService.Scope(q,context.Access,"m");
        q.Parameters.AddWithValue("@from",from);
        q.Parameters.AddWithValue("@to",to);
        // Secim is a constant 1 on every row. The VAT CASE maps a Kdv of 8 to a multiplier of
        // 1.08, so a Fiyat of 100 gives a DahilFiyat of 108, while any rate not listed leaves the
        // price unchanged. OUTER APPLY keeps materials that have no current price, with a null
        // Fiyat.
        q.CommandText=@"SELECT Secim=1,m.MalzemeId,m.Kodu,m.Adi,m.EklemeZamani,
 Barkod=(SELECT MAX(Barkod) FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.SirketKodu=@company AND BirimSira=1),
 p.Fiyat,DahilFiyat=p.Fiyat*(CASE m.Kdv WHEN 1 THEN 1.01 WHEN 8 THEN 1.08 WHEN 18 THEN 1.18 ELSE 1 END)
FROM dbo.Malzemeler m OUTER APPLY(
 SELECT TOP(1) Fiyat=CASE WHEN f.DovizTuru>1 THEN f.Fiyat*(SELECT TOP(1) SatisKuru FROM dbo.DovizKurlari k WHERE k.SirketKodu=@company AND k.DovizTuru=f.DovizTuru ORDER BY Tarih DESC) ELSE f.Fiyat END
 FROM dbo.Fiyatlar f WHERE f.MalzemeId=m.MalzemeId AND f.SirketKodu=@company AND f.Aktif=1 AND f.Turu=0
  AND f.CariKodu='*' AND f.CariGrupKodu='*' AND f.CariAltGrupKodu='*' AND f.BaslangicTarihi<=GETDATE() AND f.BitisTarihi>=GETDATE() ORDER BY f.Id DESC
)p WHERE m.SirketKodu=@company AND m.Aktif=1 AND "+location+@" AND(
  m.EklemeZamani BETWEEN @from AND @to OR m.DuzeltmeZamani BETWEEN @from AND @to OR
  EXISTS(SELECT 1 FROM dbo.Fiyatlar f WHERE f.MalzemeId=m.MalzemeId AND f.SirketKodu=@company AND(f.KayıtTarihi BETWEEN @from AND @to OR f.DuzenlemeTarihi BETWEEN @from AND @to))) ORDER BY m.MalzemeId";
        return await MaterialService.Read(q,ct);
    }
    /// <summary>
    /// Reads one queue row under UPDLOCK and HOLDLOCK so that, inside the caller's serializable
    /// transaction, it stays locked until commit. A row that is missing or outside department or
    /// material scope raises access denied, and a stale version raises a card rule asking for a
    /// refresh.
    /// </summary>
    private async Task<Dictionary<string, object>> Locked(
        SqlTransaction t,
        int id,
        string version,
        CancellationToken ct)
    {
        using SqlCommand q=Command("", t);
        string part=MaterialService.Scope(
            q,
            context.Access,
            "m");
        q.Parameters.AddWithValue("@id",id);
        q.CommandText=
          "SELECT e.*,m.Kodu MalzemeKodu,"+
          "m.Adi MalzemeAdi,b.Adi Bolum "+
          "FROM dbo.PerakendeMalzemeOtoEtiket"+
          "Basim e WITH(UPDLOCK,HOLDLOCK) JOIN "+
          "dbo.Malzemeler m ON m.MalzemeId="+
          "e.MalzemeId AND m.SirketKodu="+
          "e.SirketNo JOIN dbo.Bolumler b ON "+
          "b.BolumKodu=e.BolumNo AND "+
          "b.SirketKodu=e.SirketNo WHERE "+
          "e.Id=@id AND e.SirketNo=@company AND "+
          "e.BolumNo=@department AND "+part;
        Dictionary<string, object> row=
            (await MaterialService.Read(q, ct)).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(RetailPosStore.Version(row)!=version)
            throw new BrivoVel.Application.CardRuleException("Etiket kuyruğu kaydı değişti. Listeyi yenileyin.");
        return row;
    }
    internal async Task Delete(
        RetailLabelDelete input,
        CancellationToken ct)
    {
        using SqlTransaction t=(SqlTransaction)
            await c.BeginTransactionAsync(
                IsolationLevel.Serializable,
                ct);
        try
        {
            // Locked runs first so that the scope and version checks and the row lock all apply
            // before anything is deleted; the material code and name it returns feed the log
            // entry.
            Dictionary<string, object> row=
                await Locked(
                    t,
                    input.Id,
                    input.Version,
                    ct);
            using SqlCommand q=Command(
                @"DELETE dbo.PerakendeMalzemeOtoEt"+
                @"iketBasim WHERE Id=@id AND"+
                @" SirketNo=@company",
                t);
            q.Parameters.AddWithValue(
                "@id",
                input.Id);
            await q.ExecuteNonQueryAsync(ct);
            await Log(
                t,
                input.Id,
                @"Etiket Kuyruğu · Sil",
                ct,
                deleted: true,
                details: ErpBusinessLog.Card(
                    row["MalzemeKodu"],
                    row["MalzemeAdi"],
                    null));
            // The delete and its log entry commit together or not at all.
            await t.CommitAsync(ct);
        }
        catch
        {
            // A transaction that has already committed or rolled back has no connection, so the
            // rollback is skipped. CancellationToken.None lets the rollback finish even when ct
            // was cancelled.
            if(t.Connection is not null)await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
    internal async Task Complete(
        RetailAgentJob job,
        CancellationToken ct)
    {
        using var t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable,ct);
        try{
            // The job id, embedded in the log details, is the key that stops the same job from
            // being recorded twice.
            string marker="Yerel İş: "+job.Id.ToString("N");
            // The log lookup takes update and range locks, so two concurrent completions of the
            // same job wait on each other instead of both seeing zero.
            using var exists=Command(
                @"SELECT COUNT(*) FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketKodu=@company AND Header=N'Web App · Yerel Etiket Baskısı' AND Details LIKE @marker",t);
            exists.Parameters.AddWithValue("@user",context.Scope.UserId);
            exists.Parameters.AddWithValue("@marker","%"+marker+"%");
            var duplicate=await exists.ExecuteScalarAsync(ct);
            // When a matching log entry already exists, nothing is written and the empty
            // transaction commits, so resending a job has no further effect.
            if(Convert.ToInt32(duplicate)==0){
                if(job.MarkQueue&&job.QueueId>0){
                    var row=await Locked(t,job.QueueId,job.QueueVersion,ct);
                    // Guards against marking a queue row that belongs to a different material than
                    // the printed one.
                    if(Convert.ToInt32(row["MalzemeId"])!=job.MaterialId)throw new ErpAccessDeniedException();
                    // Sets Basildi, the printing user with a " · Web App" suffix, and the local
                    // time on the locked queue row.
                    await SqlRecordWriter.Write(c,t,"PerakendeMalzemeOtoEtiketBasim","Id",job.QueueId,new Dictionary<string,object?>{["Basildi"]=true,["BasimYapan"]=context.UserName+" · Web App",["BasimZamani"]=DateTime.Now},timeout,ct);
                }
                // The log is keyed to the queue row when there is one, and to the material
                // otherwise.
                await Log(t,job.QueueId>0?job.QueueId:job.MaterialId,"Yerel Etiket Baskısı",ct,details:marker);
            }
            await t.CommitAsync(ct);
        }catch{if(t.Connection is not null)await t.RollbackAsync(CancellationToken.None);throw;}
    }
    /// <summary>
    /// Fills in company, user and the fixed arguments for ErpBusinessLog.Write; the argument after
    /// 10 is 2 when context.Program is "10-1-2" and 10 otherwise.
    /// </summary>
    private Task Log(
        SqlTransaction t,
        int id,
        string title,
        CancellationToken ct,
        bool deleted=false,
        string? details=null)=>ErpBusinessLog.Write(c,t,timeout,context.Scope.Company,context.Scope.UserId,context.UserName,10,context.Program=="10-1-2"?2:10,id,title,false,ct,deleted:deleted,details:details);
    internal async Task RegisterPrinters(
        string[] printers,
        CancellationToken ct)
    {
        using SqlTransaction t=(SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable,ct);
        try
        {
            // Distinct drops repeated names in the request, so each name is looked up and inserted
            // at most once; an empty array commits an empty transaction.
            foreach(string name in
                printers.Distinct())
            {
                using SqlCommand q=Command(
                    @"SELECT Id FROM dbo.PerakendeYa"+
                    @"zicilar WITH(UPDLOCK,HOLDLOCK) "+
                    @"WHERE YaziciAdi=@name",t);
                q.Parameters.AddWithValue(
                    "@name",
                    name);
                // Names that already exist are skipped. The range lock on the lookup keeps a
                // concurrent call from inserting the same name before this insert runs.
                if(await q.ExecuteScalarAsync(ct)
                    is not null)continue;
                Dictionary<string, object?>
                    values=new()
                    {
                        ["YaziciAdi"]=name
                    };
                // The table schema is read again for each new printer and the values are validated
                // against it before the write.
                SqlRecordSchema.Validate(
                    await SqlRecordSchema.Read(
                        c,
                        t,
                        "PerakendeYazicilar",
                        timeout,
                        ct),
                    values,
                    true);
                // Id 0 makes the writer insert a new row, and the id it returns is used for the
                // log entry.
                int id=await SqlRecordWriter
                    .Write(
                        c,
                        t,
                        "PerakendeYazicilar",
                        "Id",
                        0,
                        values,
                        timeout,
                        ct);
                await ErpBusinessLog.Write(
                    c,
                    t,
                    timeout,
                    context.Scope.Company,
                    context.Scope.UserId,
                    context.UserName,
                    10,
                    2,
                    id,
                    "Perakende Yazıcı Tanımı",
                    true,
                    ct);
            }
            await t.CommitAsync(ct);
        }
        catch
        {
            if(t.Connection is not null)await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
internal sealed partial class RetailPosService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode is on when database settings are not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo{get{return !settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");}}
    /// <summary>
    /// Program "10-1-3" serves cashiers and "10-1-1" serves POS records. The user needs company
    /// access and the "Oku" permission, and also the requested operation's permission when that
    /// operation is not "Oku".
    /// </summary>
    private async Task<RetailPosContext> Access(string operation,CancellationToken ct,bool cashiers=false)
    {
        string program=cashiers?"10-1-3":"10-1-1";
        if(Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda perakende rehberi kaydı kapalıdır.");
        await menu.YukleAsync(ct);
        var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,program)||(operation!="Oku"&&!await identities.CustomerPermission(user,operation,ct,program)))throw new ErpAccessDeniedException();
        return new RetailPosContext(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,cashiers);
    }
    internal async Task<object> Open(CancellationToken ct,bool cashiers=false)
    {
        // In demo mode an empty payload with all permissions off is returned without any database
        // access.
        if(Demo)return new{source="demo",items=Array.Empty<object>(),demo=true,permissions=new{addDelete=false,edit=false,delete=false}};
        string program=cashiers?"10-1-3":"10-1-1";
        var context=await Access("Oku",ct,cashiers);
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        // The "Ekle" permission is reported to the client as addDelete.
        bool add=await identities.CustomerPermission(menu.AktifKullanici!,"Ekle",ct,program);
        return new{source=context.Scope,items=await new RetailPosStore(connection,context,settings.CommandTimeoutSeconds).Read(null,ct),demo=false,permissions=new{addDelete=add,edit=await identities.CustomerPermission(menu.AktifKullanici!,"Duzenle",ct,program),delete=await identities.CustomerPermission(menu.AktifKullanici!,"Cikar",ct,program)}};
    }
    internal async Task<object> Save(RetailPosBatch input,CancellationToken ct,bool cashiers=false)
    {
        // Only read access is checked here; write permissions are checked per item kind below,
        // after the scope and item checks.
        var context=await Access("Oku",ct,cashiers);
        CheckScope(context,input.Scope);
        // A null list or any null item is rejected as bad input.
        if(input.Items is null||input.Items.Any(x=>x is null))throw new ArgumentException("Perakende kayıt listesi geçersiz.");
        // Items with Id 0 need "Ekle" and the rest need "Duzenle". A batch of one new and two
        // existing items checks each permission once.
        foreach(string operation in input.Items.Select(x=>x.Id==0?"Ekle":"Duzenle").Distinct())await Access(operation,ct,cashiers);
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        return new{ids=await new RetailPosStore(connection,context,settings.CommandTimeoutSeconds).Save(input.Items,ct)};
    }
    internal async Task<object> Delete(RetailPosDelete input,CancellationToken ct,bool cashiers=false)
    {
        // Deleting requires the "Cikar" permission.
        var context=await Access("Cikar",ct,cashiers);
        CheckScope(context,input.Scope);
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        await new RetailPosStore(connection,context,settings.CommandTimeoutSeconds).Delete(input,ct);return new{ok=true};
    }
    /// <summary>
    /// The scope sent by the client must equal the one from the current session, so a request from
    /// a page opened under another user or company is refused.
    /// </summary>
    private static void CheckScope(RetailPosContext context,string scope){if(context.Scope!=scope)throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.");}
    /// <summary>
    /// Access denial gives 403, a card rule its own status and an invalid input 400, each with its
    /// message; anything else propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // The success payload is serialized with the ErpDecimalJson.Api options.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Perakende işlemi veya şirket için yetkiniz bulunmuyor."); }
        catch (BrivoVel.Application.CardRuleException e) { return Results.Problem(statusCode: e.Status, title: e.Message); }
        catch (ArgumentException e) { return Results.Problem(statusCode: 400, title: e.Message); }
    }
    /// <summary>
    /// The cashier routes reuse the same handlers as the POS routes and only pass cashiers as true,
    /// which switches the program code the permissions are checked against.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/retail-pos",(RetailPosService service,CancellationToken ct)=>Result(()=>service.Open(ct)));
        app.MapPost("/api/retail-pos/batch",(RetailPosBatch input,RetailPosService service,CancellationToken ct)=>Result(()=>service.Save(input,ct)));
        app.MapPost("/api/retail-pos/delete",(RetailPosDelete input,RetailPosService service,CancellationToken ct)=>Result(()=>service.Delete(input,ct)));
        app.MapGet("/api/retail-cashiers",(RetailPosService service,CancellationToken ct)=>Result(()=>service.Open(ct,true)));
        app.MapPost("/api/retail-cashiers/batch",(RetailPosBatch input,RetailPosService service,CancellationToken ct)=>Result(()=>service.Save(input,ct,true)));
        app.MapPost("/api/retail-cashiers/delete",(RetailPosDelete input,RetailPosService service,CancellationToken ct)=>Result(()=>service.Delete(input,ct,true)));
    }
}
