/*
 * Keeps a working date for each active user and company pair in the HTTP session and serves it at
 * GET and POST /api/working-date. Read and Save both load the menu first, so the user and company
 * ids that form the session key are set. Save checks the scope, then writes or removes the value
 * and returns a fresh Read. Result turns each known exception into a 403, 409 or 400 reply.
 */
using BrivoVel.Application;
using System.Globalization;

namespace BrivoVel.Server;

internal sealed class ErpWorkingDate(FormMenu menu, IHttpContextAccessor accessor)
{
    string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    string Key=>"ErpWorkingDate:"+Scope;
    HttpContext Context=>accessor.HttpContext??throw new ErpAccessDeniedException();
    internal async Task<ErpWorkingDateSnapshot> Read(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var stored=Context.Session.GetString(Key);
        // Missing or unparsable values yield a disabled snapshot with the current local time.
        return DateTime.TryParseExact(stored,"O", CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var date)
            ?new ErpWorkingDateSnapshot(Scope,true,date):new ErpWorkingDateSnapshot(Scope,false,DateTime.Now);
    }
    internal async Task<ErpWorkingDateSnapshot> Save(ErpWorkingDateSave input,CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        // The client must echo the scope from Read, so a changed user or company gives 403.
        if(input.Scope!=Scope)throw new ErpAccessDeniedException();
        // 9998-12-31 passes, while 9999-01-01 fails.
        if(input.Date.Year<1753||input.Date.Year>=9999)throw new ArgumentException("Çalışma tarihi geçersiz.");
        if(input.Enabled)Context.Session.SetString(Key,input.Date.ToString("O",CultureInfo.InvariantCulture));
        else Context.Session.Remove(Key);
        return await Read(ct);
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/working-date",async(ErpWorkingDate s,CancellationToken ct)=>await Result(()=>s.Read(ct)));
        app.MapPost("/api/working-date",async(ErpWorkingDateSave input,ErpWorkingDate s,CancellationToken ct)=>await Result(()=>s.Save(input,ct)));
    }
    static async Task<IResult> Result(Func<Task<ErpWorkingDateSnapshot>> action)
    {
        try{return Results.Ok(await action());}
        catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Çalışma tarihi oturumuna erişiminiz yok.");}
        catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}
        catch(ArgumentException ex){return Results.BadRequest(new MessageAnswer<string>(ex.Message));}
    }
}
