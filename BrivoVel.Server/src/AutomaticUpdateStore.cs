/*
 * Keeps the automatic web update feature's state in the system database and also reads
 * company-scoped B2B listings from a caller's connection. An exclusive application lock, held
 * through a session-owned connection, keeps a single update worker active, and that worker checks
 * the lock before risky steps. The policy row and run rows are read and changed through
 * short-lived connections. Status changes append to each run's JSON step log, and finished runs
 * get one notification mail row per recipient. Admin edits and retries run in serializable
 * transactions that lock rows and are written to the business log before commit.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class AutomaticUpdateStore
{
    private readonly ErpDatabaseSettings settings;
    public AutomaticUpdateStore(ErpDatabaseSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Takes the lock with a zero timeout, so the call never waits. sp_getapplock returns 0 or more
    /// when the lock is granted and a negative code otherwise, which gives null here. Because the
    /// owner is Session, the lock lasts as long as the returned connection stays open: the caller
    /// owns that connection and releases the lock by disposing it. On any exception the connection
    /// is disposed and the exception is rethrown.
    /// </summary>
    internal async Task<SqlConnection?> Lease(CancellationToken ct=default)
    {
        var c = new SqlConnection(settings.SystemConnectionString);
        try
        {
            await c.OpenAsync(ct);
            var applock = (await SqlRowReader.Read(c, null, """
DECLARE @r int;
EXEC @r=sys.sp_getapplock @Resource=N'Web App:AutomaticUpdate',
 @LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0;
SELECT @r Result
""", 30, ct))[0];
            if (Convert.ToInt32(applock["Result"]) >= 0) return c;
            await c.DisposeAsync();
            return null;
        }
        catch
        {
            await c.DisposeAsync(); throw;
        }
    }

    /// <summary>
    /// APPLOCK_MODE reports the lock mode this session holds on the resource. Anything other than
    /// Exclusive (for example after the connection was reset) throws, which stops work that needs
    /// the lock.
    /// </summary>
    internal async Task AssertLease(SqlConnection lease, CancellationToken ct)
    {
        var mode = (await SqlRowReader.Read(lease,null,"SELECT APPLOCK_MODE('public','Web App:AutomaticUpdate','Session') Mode",30,ct)).Single();
        if (!Equals(mode["Mode"],"Exclusive")) throw new InvalidOperationException("Güncelleme kilidi kaybedildi.");
    }
    /// <summary>
    /// Opens a fresh connection for each call and disposes it afterwards, so calls never share a
    /// transaction.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Read(string sql,CancellationToken ct,params(string,object?)[] args)
    { using var c=new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct); return await SqlRowReader.Read(c,null,sql,settings.CommandTimeoutSeconds,ct,args); }
    internal async Task Execute(string sql,CancellationToken ct,params(string,object?)[] args)
    { _ = await Read(sql,ct,args); }
    /// <summary>
    /// Expects exactly one policy row with Id 1, and Single throws otherwise. ConfigVersion is
    /// returned as text and used as the concurrency token that Save checks. A NotificationCompanyId
    /// that is not an int, such as DBNull, becomes null.
    /// </summary>
    internal async Task<(AutomaticUpdatePolicy Policy,string Version,int User)> Policy(CancellationToken ct)
    {
        var r=(await Read("SELECT * FROM dbo.WebUpdatePolicy WHERE Id=1",ct)).Single();
        var policy=new AutomaticUpdatePolicy((bool)r["Enabled"]!,(string)r["ManifestUrl"]!,(string)r["PublicKeyPem"]!,
        JsonSerializer.Deserialize<UpdateCalendarBinding[]>((string)r["Calendars"]!,Json)!,r["NotificationCompanyId"] is int i?i:null);
        return (policy,((Guid)r["ConfigVersion"]!).ToString(),Convert.ToInt32(r["AuthorizedBy"]));
    }
    internal async Task Save(AutomaticUpdatePolicySave input,int user,string name,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        // Serializable isolation plus UPDLOCK/HOLDLOCK keeps the version row locked from the check
        // to the update, so two admins cannot both pass the comparison.
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var old=(await SqlRowReader.Read(c,tx,"SELECT ConfigVersion FROM dbo.WebUpdatePolicy WITH(UPDLOCK,HOLDLOCK) WHERE Id=1",settings.CommandTimeoutSeconds,ct)).Single();
        // A stale token from the editor gives a 409 rather than overwriting newer settings.
        if (((Guid)old["ConfigVersion"]!).ToString()!=input.Version) throw new CardRuleException("Güncelleme ayarları değişti. Yeniden açın.",409);
        // A new ConfigVersion makes every older token stale. Clearing NextCheckAt drops the
        // scheduled check time.
        await SqlRowReader.Read(c,tx,"""
UPDATE dbo.WebUpdatePolicy SET Enabled=@enabled,ManifestUrl=@url,PublicKeyPem=@key,Calendars=@calendars,
NotificationCompanyId=@company,AuthorizedBy=@user,UpdatedAt=SYSUTCDATETIME(),ConfigVersion=NEWID(),
NextCheckAt=NULL WHERE Id=1
""",settings.CommandTimeoutSeconds,ct,
            ("@enabled",input.Policy.Enabled),("@url",input.Policy.ManifestUrl),("@key",input.Policy.PublicKeyPem),
            ("@calendars",JsonSerializer.Serialize(input.Policy.Calendars,Json)),
            ("@company",input.Policy.NotificationCompanyId),("@user",user));
        // Logged inside the same transaction, so if the log write throws, the disposed transaction
        // rolls back the policy update too.
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,1,"Otomatik güncelleme ayarları",
            false,ct,false,null,"Saat tanımlı şirketlerin kapanışından bir saat sonra · Etkin: " + input.Policy.Enabled);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// JSON_QUERY makes the serialized step go in as a JSON object rather than a quoted string.
    /// COALESCE keeps the existing BackupInfo when backups is null. FinishedAt is stamped for the
    /// five terminal statuses and reset to NULL for any other status. The step level maps
    /// Failed/NeedsAttention to error, Blocked to warning, Succeeded to success, and everything
    /// else, including Recovered, to info.
    /// </summary>
    internal async Task State(Guid run,string status,string message,CancellationToken ct=default,string? backups=null)
    => await Execute("""
UPDATE dbo.WebUpdateRun SET Status=@status,Message=@message,UpdatedAt=SYSUTCDATETIME(),
BackupInfo=COALESCE(@backups,BackupInfo),
StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),
FinishedAt=CASE WHEN @status IN('Succeeded','Failed','NeedsAttention','Recovered','Blocked') THEN SYSUTCDATETIME() ELSE NULL END WHERE Id=@id
""",ct,("@id",run),("@status",status),("@message",message),("@backups",backups),
 ("@step",JsonSerializer.Serialize(new{at=DateTimeOffset.UtcNow,action=status,detail=message,level=status is "Failed" or "NeedsAttention"?"error":status=="Blocked"?"warning":status=="Succeeded"?"success":"info"},Json)));
    /// <summary>
    /// Records a failed check as its own run, labelled with the version text Kontrol. The same
    /// message seen in the last 15 minutes is skipped, so a repeated error adds only one row per
    /// window. The insert and the Failed transition are separate calls, and State supplies
    /// FinishedAt and the log entry.
    /// </summary>
    internal async Task ControlFailure(string message,CancellationToken ct=default)
    {
        var recent=await Read("SELECT TOP(1) Id FROM dbo.WebUpdateRun WHERE Version=N'Kontrol' AND Status='Failed' AND Message=@message AND StartedAt>DATEADD(minute,-15,SYSUTCDATETIME())",ct,("@message",message));
        if(recent.Count>0) return; var user=(await Policy(ct)).User; var id=Guid.NewGuid();
        await Execute("INSERT dbo.WebUpdateRun(Id,Version,Status,StartedAt,UpdatedAt,AuthorizedBy,Message,PolicySnapshot) VALUES(@id,N'Kontrol','Checking',SYSUTCDATETIME(),SYSUTCDATETIME(),@user,@message,N'{}')",ct,("@id",id),("@user",user),("@message",message));
        await State(id,"Failed",message,ct);
    }

    internal async Task Queue(Guid run,string subject,string body,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The set ignores case, so the same address with different casing is queued once. It
        // starts with a fixed address, so each run gets at least one recipient.
        var recipients=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"info@vendor.example"};
        foreach(var u in await SqlRowReader.Read(c,tx,"SELECT Email FROM dbo.Kullanicilar WHERE AdminYetki=1",settings.CommandTimeoutSeconds,ct))
        { var e=Convert.ToString(u["Email"])?.Trim(); if(!string.IsNullOrWhiteSpace(e)) try { foreach(var v in ReportMailTransport.Parse(e)) recipients.Add(v); } catch(ArgumentException) { } }
        // The locked existence check makes queueing idempotent per run and recipient, so repeated
        // calls add no duplicate mails.
        foreach(var e in recipients)
            await SqlRowReader.Read(c,tx,"IF NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail WITH(UPDLOCK,HOLDLOCK) WHERE RunId=@run AND Recipient=@email) INSERT dbo.WebUpdateMail(RunId,Recipient,Subject,Body) VALUES(@run,@email,@subject,@body)",
                settings.CommandTimeoutSeconds,ct,("@run",run),("@email",e),("@subject",subject),("@body",body));
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Handles up to 20 finished runs per call, oldest first, that have no mail rows yet. Blocked
    /// runs are not selected. Queueing a run creates its mail rows, which removes it from later
    /// batches.
    /// </summary>
    internal async Task QueueCompleted(CancellationToken ct=default)
    {
        foreach (var r in await Read("""
SELECT TOP(20) Id,Version,Status,Message,UpdatedAt,AuthorizedBy FROM dbo.WebUpdateRun r WHERE Status IN('Succeeded','Failed','NeedsAttention','Recovered') AND NOT EXISTS(SELECT 1 FROM dbo.WebUpdateMail m WHERE m.RunId=r.Id) ORDER BY StartedAt
""",ct))
        {
            // Failed and any unmapped status fall through to the not-completed subject.
            var run=(Guid)r["Id"]!; var subject=(string?)r["Status"] switch{"Succeeded"=>"Güncelleme tamamlandı","Recovered"=>"Kurtarma doğrulandı","NeedsAttention"=>"Güncelleme inceleme bekliyor",_=>"Güncelleme tamamlanamadı"};
            // UpdatedAt is treated as UTC and shown in Europe/Istanbul time as dd.MM.yyyy
            // HH:mm:ss.
            await Queue(run,"Quantum ERP Web App · "+subject,"Sürüm: "+r["Version"]+"\nSonuç: "+r["Message"]+"\nİşlem: "+r["Id"]+"\nZaman: "+System.TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)r["UpdatedAt"]!,DateTimeKind.Utc),System.TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")).ToString("dd.MM.yyyy HH:mm:ss")+"\nYetkilendiren admin ID: "+r["AuthorizedBy"]+"\nKaynak: Web App",ct);
        }
    }
    /// <summary>
    /// With mail true, the run only has to exist, and its Failed mail rows go back to Pending with
    /// zero attempts. With mail false, the run must be Failed, and it moves to RetryAllowed with a
    /// step log entry. Both paths write a business log entry and commit together.
    /// </summary>
    internal async Task Retry(Guid run,bool mail,int user,string name,CancellationToken ct)
    {
        using var c=new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var rows=await SqlRowReader.Read(c,tx,"SELECT Version,Status FROM dbo.WebUpdateRun WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",settings.CommandTimeoutSeconds,ct,("@id",run));
        // The locked read makes the status check and the update atomic. A missing run also gives
        // 409.
        if(rows.Count!=1 || (!mail && !Equals(rows[0]["Status"],"Failed"))) throw new CardRuleException("Yalnız güvenle geri alınmış başarısız sürüm tekrar denenebilir; bakımda kalan işlem yerel kurtarma gerektirir.",409);
        await SqlRowReader.Read(c,tx,mail?"UPDATE dbo.WebUpdateMail SET Status='Pending',Attempts=0,NextAttemptAt=SYSUTCDATETIME(),LastError=NULL WHERE RunId=@id AND Status='Failed'":"UPDATE dbo.WebUpdateRun SET StepLog=JSON_MODIFY(StepLog,'append $',JSON_QUERY(@step)),Status='RetryAllowed',Message=N'ERP admin tarafından sonraki uygun aralıkta tekrar deneme onaylandı.',UpdatedAt=SYSUTCDATETIME() WHERE Id=@id AND Status='Failed'",settings.CommandTimeoutSeconds,ct,("@id",run),("@step",JsonSerializer.Serialize(new{at=DateTimeOffset.UtcNow,action="RetryAllowed",detail="ERP admin tarafından tekrar deneme onaylandı.",level="info"},Json)));
        await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,"",user,name,99,22,0,mail?"Güncelleme bildirimi tekrar deneme":"Güncelleme kurulumu tekrar deneme",false,ct,false,null,ErpBusinessLog.Fields(("İşlem",run),("Sürüm",rows[0]["Version"])));
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, which are used for
    /// both the calendar JSON and the step logs.
    /// </summary>
    internal static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
/// <summary>
/// Lists B2B users and slides for one company over a connection that the caller supplies and keeps
/// ownership of.
/// </summary>
internal sealed class B2bDirectoryStore
{
    private readonly SqlConnection connection;
    private readonly int timeout;
    private readonly string company;
    public B2bDirectoryStore(SqlConnection connection,int timeout,string company)
    {
        this.connection=connection;
        this.timeout=timeout;
        this.company=company;
    }
    internal Task<List<Dictionary<string,object?>>> Users(CancellationToken ct)
    => Read("""
SELECT Id AS id, BayiKullaniciKodu, CariHesapKodu, Aktif, SonIletisimZamani, VergiNo,
       Unvan, FiyatSira, DepoKodu, StokGoruntulemeTipi, FiyatYetkisi,
       Isk1Yetki, Isk2Yetki, Isk3Yetki, Isk4Yetki, Isk5Yetki, Isk6Yetki
FROM dbo.B2bUsers WHERE SirketKodu=@company ORDER BY Id
""", ct);
    /// <summary>
    /// The image bytes are not returned: Resim is a bit that is 1 only when the stored image has
    /// data, and NULL or empty gives 0.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Slides(CancellationToken ct)
    => Read("""
SELECT Id AS id, CAST(CASE WHEN DATALENGTH(Resim)>0 THEN 1 ELSE 0 END AS bit) AS Resim,
       Sira, Link, Baslik, Detay, Aktif
FROM dbo.BtoBSlaytlari WHERE SirketKodu=@company ORDER BY Id
""", ct);
    private Task<List<Dictionary<string,object?>>> Read(string sql,CancellationToken ct)
    => SqlRowReader.Read(connection,null,sql,timeout,ct,("@company",company));
}
