using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal static class ReminderEndpoints
{
    internal static void Map(WebApplication app)
    {
        // When the days query value is omitted, 14 is passed to the service.
        app.MapGet("/api/reminders", async (int? days, FormMenu menu, ErpDatabaseSettings settings, DashboardService dashboard,
            WebPreferencesStore preferences, CancellationToken ct) =>
            await Try(menu, () => Service(menu, settings, dashboard, preferences).Read(days ?? 14, ct)))
            .RequireAuthorization();
        app.MapPost("/api/reminders/action", async (ReminderCommand input, FormMenu menu, ErpDatabaseSettings settings,
            DashboardService dashboard, WebPreferencesStore preferences, CancellationToken ct) =>
            await Try(menu, () => Service(menu, settings, dashboard, preferences).Write(input, ct)))
            .RequireAuthorization();

        // Access denied maps to 403, a missing company to 409, CardRuleException to its own
        // status, and SqlException to 503 after logging its number, user and company. SQL Server
        // errors 207 and 208 (invalid column or object name) get a message asking for a database
        // update; other exceptions propagate unchanged.
        async Task<IResult> Try(FormMenu menu, Func<Task<object>> work)
        {
        try { return Results.Ok(await work()); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Anımsatmaya erişiminiz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (SqlException ex) { app.Logger.LogWarning("Web App · Anımsatıcı SQL {Number}; User {User}; Company {Company}",
            ex.Number, menu.AktifKullanici?.Id, menu.SirketNo);
            return Results.Problem(statusCode: 503, detail: ex.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Anımsatma işlemi tamamlanamadı. Yeniden deneyin."); }
        }
    }

    /// <summary>
    /// A new service instance is created for every request.
    /// </summary>
    internal static ReminderService Service(FormMenu menu, ErpDatabaseSettings settings, DashboardService dashboard, WebPreferencesStore preferences) =>
        new(menu, settings, dashboard, preferences);
}
internal sealed record ReminderCommand(string Scope, string Key, string Operation, string? Version = null, long Revision = 0, DateTime? Until = null, int? Minutes = null);

internal sealed class ReminderStore(ErpDatabaseSettings settings)
{
    private const string Source = """
        SELECT t.*,a.Id ReminderId,a.AnimsatmaZamani ReminderTime,a.Kapatildi ReminderClosed,a.Tamamlandi ReminderCompleted,a.GuncellemeZamani ReminderChanged
        FROM dbo.TodoList t {LOCK} LEFT JOIN dbo.Animsaticilar a {LOCK} ON a.Modul=N'TodoList' AND a.ReferansId=t.Id
        WHERE (t.KullaniciId=@user OR (t.KullaniciId IS NULL AND @department>0 AND t.DepartmanId=@department))
        AND ISNULL(t.Kapandi,0)=0 AND ISNULL(t.Tamamlandi,0)=0 AND t.AnimsaticiZamani IS NOT NULL
        """;
    internal async Task<List<Dictionary<string,object?>>> Read(TodoActor actor, CancellationToken ct)
    {
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        // A null department becomes 0, which disables the department branch of the filter.
        var rows = await SqlRowReader.Read(c,null,Source.Replace("{LOCK}",""),settings.CommandTimeoutSeconds,ct,("@user",actor.Id),("@department",actor.Department ?? 0));
        return rows.Where(r => r["ReminderClosed"] is not true && r["ReminderCompleted"] is not true).Select(r => new Dictionary<string,object?>{
            ["key"]="TodoList:"+r["Id"],["source"]="TodoList",["id"]=r["Id"],["priority"]=4,["title"]=r["Konu"],["description"]=r["Detay"],
            ["due"]=r["ReminderTime"]??r["AnimsaticiZamani"],["until"]=r["ReminderTime"]??r["AnimsaticiZamani"],["kind"]="Yapılacak",["party"]="",["amount"]=0m,["currency"]="",
            ["direction"]="Görev",["version"]=TodoStore.Version(r),["closed"]=false,["days"]=(Convert.ToDateTime(r["ReminderTime"]??r["AnimsaticiZamani"]).Date-TodoStore.Now.Date).Days}).ToList();
    }
    /// <summary>
    /// A null until keeps the stored reminder time, because the SQL uses COALESCE.
    /// </summary>
    internal async Task Write(TodoActor actor,ReminderCommand input,int id,DateTime? until,CancellationToken ct)
    {
        await using var c = new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        async Task R(string sql,params (string,object?)[] a)
        {
            await using var q=new SqlCommand(sql,c,t){CommandTimeout=settings.CommandTimeoutSeconds};
            foreach(var(k,v)in a)q.Parameters.AddWithValue(k,v??DBNull.Value);
            await q.ExecuteNonQueryAsync(ct);
        }
        // The get-and-update race is closed by update locks held on the rows read.
        var rows=await SqlRowReader.Read(c,t,Source.Replace("{LOCK}","WITH(UPDLOCK,HOLDLOCK)")+" AND t.Id=@id",settings.CommandTimeoutSeconds,ct,("@user",actor.Id),("@department",actor.Department??0),("@id",id));
        // No row means the item is not visible to the actor or is no longer open, so it is
        // reported as access denied.
        var old=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        // A stale version or an already hidden reminder rejects the write with 409, and nothing
        // has been written at that point.
        if(TodoStore.Version(old)!=input.Version || old["ReminderClosed"]is true || old["ReminderCompleted"]is true)
            throw new CardRuleException("Anımsatma değişti. Listeyi yenileyin.",409);
        // Completing also hides the reminder. Any operation other than hide or complete writes
        // both flags as false.
        var now=TodoStore.Now;var complete=input.Operation=="complete";var hide=input.Operation=="hide"||complete;
        await R("""
            UPDATE dbo.Animsaticilar SET AnimsatmaZamani=COALESCE(@until,AnimsatmaZamani),Kapatildi=@closed,Tamamlandi=@complete,GuncellemeZamani=@now WHERE Modul=N'TodoList' AND ReferansId=@id;
            IF @@ROWCOUNT=0 INSERT dbo.Animsaticilar(Modul,ReferansId,KullaniciId,DepartmanId,Konu,Detay,AnimsatmaZamani,Kapatildi,Tamamlandi,OlusturmaZamani,GuncellemeZamani,SirketKodu)
            SELECT N'TodoList',Id,KullaniciId,DepartmanId,Konu,Detay,COALESCE(@until,AnimsaticiZamani),@closed,@complete,@now,@now,@company FROM dbo.TodoList WHERE Id=@id;
            """,("@id",id),("@until",until),("@closed",hide),("@complete",complete),("@now",now),("@company",actor.Company));
        if(until is not null||complete) await R("""
            UPDATE dbo.TodoList SET AnimsaticiZamani=COALESCE(@until,AnimsaticiZamani),Tamamlandi=CASE WHEN @complete=1 THEN 1 ELSE Tamamlandi END,
            Kapandi=CASE WHEN @complete=1 THEN 1 ELSE Kapandi END,TamamlanmaZamani=CASE WHEN @complete=1 THEN @now ELSE TamamlanmaZamani END,
            DuzeltenKullanici=@actor,DuzeltmeZamani=@now WHERE Id=@id;
            """,("@id",id),("@until",until),("@complete",complete),("@now",now),("@actor",actor.Name+" · Web App"));
        if(complete) await R("INSERT dbo.TodolistAksiyonlari(TodolistId,Kullanici,Tarih,Aksiyon) VALUES(@id,@actor,@now,N'Anımsatıcıdan tamamlandı.')",("@id",id),("@actor",actor.Name+" · Web App"),("@now",now));
        // Any ] in the database name is doubled so the bracket-quoted identifier stays intact.
        var log="["+actor.BusinessDatabase.Replace("]","]]")+"].dbo.Log";
        await R("INSERT "+log+"(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@now,N'Web App · Anımsatıcı',@detail,@user,@name,99,0,@id,@company,0,1,0)",("@now",now),("@detail","Web App · "+input.Operation),("@user",actor.Id),("@name",actor.Name+" · Web App"),("@id",id),("@company",actor.Company));
        // Nothing persists unless this commit is reached.
        await t.CommitAsync(ct);
    }
}
