/*
 * Stores web login security data in SQL Server: an audit trail of network and login events,
 * short-lived login-code challenges, and lookups of trusted IPs, trusted proxies and per-user
 * login settings. Every database operation runs through Connection, which opens a new connection
 * for that single call and disposes it afterwards. A challenge passes through Create, optionally
 * ReserveSms, then Ready, and finally Consume, with Pending and Target able to read it in between.
 * Challenge lookups and updates, except Ready, also filter on the binding hash, so a challenge id
 * alone does not match. Tracking turns audit rows into display rows and uses Outcome to label each
 * event.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WebLoginSecurityStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Supplies the system connection string and the command timeout that every query here applies.
    /// </summary>
    ErpDatabaseSettings databaseSettings=settings;

    internal Task Observe(Guid session,int user,int? company,WebLoginNetworkInfo network,CancellationToken ct)=>Connection(async c=>
    {
        using var q=new SqlCommand("""
DECLARE @last bigint=(SELECT MAX(Id) FROM dbo.WebLoginNetworkAudit WHERE SessionId=@session AND UserId=@user);
IF NOT EXISTS(SELECT 1 FROM dbo.WebLoginNetworkAudit WHERE Id=@last AND ISNULL(CompanyId,0)=ISNULL(@company,0) AND ClientIp=@ip AND ISNULL(ClientPublicIp,N'')=ISNULL(@public,N'') AND ISNULL(ServerPublicIp,N'')=ISNULL(@server,N'') AND ISNULL(CONVERT(int,Inside),-1)=ISNULL(CONVERT(int,@inside),-1))
 INSERT dbo.WebLoginNetworkAudit(CreatedAt,UserId,CompanyId,ClientIp,ClientPublicIp,ServerPublicIp,Inside,Outcome,SessionId,Source)
 VALUES(SYSUTCDATETIME(),@user,@company,@ip,@public,@server,@inside,N'network_changed',@session,N'Web App');
""",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        // Nulls are sent as DBNull.Value, so an optional company, a missing public IP or a missing
        // inside flag reaches SQL as NULL and the parameter is still supplied.
        foreach(var(name,value) in new[]{("@user",(object)user),("@company",company),("@ip",network.ClientIp),("@public",network.ClientPublicIp),("@server",network.ServerPublicIp),("@inside",network.Inside),("@session",session)})q.Parameters.AddWithValue(name,value??DBNull.Value);
        return await q.ExecuteNonQueryAsync(ct);
    },ct);

    internal Task<List<UserTrackingRow>> Tracking(int company,UserTrackingFilter filter,CancellationToken ct)=>Connection(async c=>
    {
        // Filter dates count as Istanbul calendar days and become a half-open UTC range from local
        // midnight of From to local midnight after To. When From and To fall on the same day, the
        // range covers that full local day.
        var zone=TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        DateTime from=TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.From.Date,DateTimeKind.Unspecified),zone);
        DateTime to=TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.To.Date.AddDays(1),DateTimeKind.Unspecified),zone);
        // At most 10000 rows come back, newest first. The LEFT JOIN keeps rows whose user no
        // longer exists, and the name falls back to the login name and then to an empty string.
        var rows=await SqlRowReader.Read(c,null,"SELECT TOP(10000) a.Id,a.CreatedAt,a.UserId,COALESCE(u.AdiSoyadi,u.KullaniciAdi,N'') UserName,a.ClientIp,a.ClientPublicIp,a.ServerPublicIp,a.Inside,a.Outcome,a.TargetIp FROM dbo.WebLoginNetworkAudit a LEFT JOIN dbo.Kullanicilar u ON u.ID=a.UserId WHERE a.CompanyId=@company AND a.CreatedAt>=@from AND a.CreatedAt<@to ORDER BY a.CreatedAt DESC,a.Id DESC",databaseSettings.CommandTimeoutSeconds,ct,("@company",company),("@from",from),("@to",to));
        // CreatedAt is marked UTC because rows are written with SYSUTCDATETIME. The TargetIp
        // suffix is added only when the column is non-empty, and a NULL Inside stays null.
        return rows.Select(r=>new UserTrackingRow(Convert.ToInt32(r["Id"]),DateTime.SpecifyKind(Convert.ToDateTime(r["CreatedAt"]),DateTimeKind.Utc),"Görünüm","Web App · Giriş güvenliği",Outcome(Field(r,"Outcome"))+(string.IsNullOrEmpty(Field(r,"TargetIp"))?"":" · IP: "+Field(r,"TargetIp")),Convert.ToInt32(r["UserId"]),WebAppAudit.UserLabel(Field(r,"UserName")),"Web Giriş"){ClientIp=Field(r,"ClientIp"),ClientPublicIp=Field(r,"ClientPublicIp"),ServerPublicIp=Field(r,"ServerPublicIp"),Inside=r["Inside"] as bool?}).ToList();
    },ct);

    /// <summary>
    /// Unknown keys come back unchanged, so an unmapped outcome still shows its raw key.
    /// </summary>
    internal static string Outcome(string key)=>key switch{"network_changed"=>"Oturum ağı veya şirketi güncellendi","signed_in"=>"Oturum açıldı","outside_denied"=>"Şirket dışı erişim reddedildi","code_sent_email"=>"E-posta giriş kodu gönderildi","code_sent_sms"=>"SMS giriş kodu gönderildi","code_verified"=>"Giriş kodu doğrulandı","code_rejected"=>"Giriş kodu reddedildi","code_delivery_failed"=>"Giriş kodu gönderilemedi","trusted_ip_saved"=>"Güvenli IP kaydedildi","trusted_ip_removed"=>"Güvenli IP silindi","proxy_saved"=>"Ters proxy kaydedildi","proxy_removed"=>"Ters proxy silindi",_=>key};

    internal Task<(int User,int Company)?> Target(Guid id,byte[] binding,CancellationToken ct)=>Connection(async c=>
    {
        var rows=await SqlRowReader.Read(c,null,"SELECT UserId,CompanyId FROM dbo.WebLoginChallenge WHERE Id=@id AND BindingHash=@binding",databaseSettings.CommandTimeoutSeconds,ct,("@id",id),("@binding",binding));
        // Returns null unless exactly one row matches both id and binding. Expiry, attempts and
        // consumption are not checked here.
        return rows.Count==1?(Convert.ToInt32(rows[0]["UserId"]),Convert.ToInt32(rows[0]["CompanyId"])):default((int,int)?);
    },ct);

    internal Task<bool> Proxy(string ip,CancellationToken ct)=>Connection(async c=>
    {
        // Exact match on the stored IP string. Any count above zero means the proxy is listed.
        using var q=new SqlCommand("SELECT COUNT(*) FROM dbo.WebTrustedLoginProxy WHERE Ip=@ip",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@ip",ip);return Convert.ToInt32(await q.ExecuteScalarAsync(ct))>0;
    },ct);

    internal Task<bool> Trusted(string ip,CancellationToken ct)=>Connection(async c=>
    {
        // Same check as Proxy, against the trusted IP table.
        using var q=new SqlCommand("SELECT COUNT(*) FROM dbo.WebTrustedLoginIp WHERE Ip=@ip",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@ip",ip);return Convert.ToInt32(await q.ExecuteScalarAsync(ct))>0;
    },ct);

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of the string. User hex-encodes this for ParolaKey.
    /// </summary>
    internal static byte[] Hash(string value)=>SHA256.HashData(Encoding.UTF8.GetBytes(value));

    internal async Task<T> Connection<T>(Func<SqlConnection,Task<T>> action,CancellationToken ct)
    {
        // The connection is disposed once the awaited delegate finishes, so each delegate must
        // complete all of its reads before it returns.
        await using var c=new SqlConnection(databaseSettings.SystemConnectionString);await c.OpenAsync(ct);return await action(c);
    }

    internal async Task<WebLoginUser> User(int id,CancellationToken ct)=>await Connection(async c=>
    {
        var rows=await SqlRowReader.Read(c,null,"SELECT SirketDisindanErisimKapali,SirketDisindaTwoAuthKapali,Email,CepTel,ParolaKey FROM dbo.Kullanicilar WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",id));
        // A missing user raises access denied instead of returning null.
        if(rows.Count!=1)throw new ErpAccessDeniedException();
        // The first flag is true only for a stored true, so NULL reads as false. The second flag
        // stays nullable. Email and phone are trimmed, with NULL becoming empty. ParolaKey is
        // hashed and hex-encoded, and a NULL key hashes the empty string.
        var r=rows[0];return new WebLoginUser(r["SirketDisindanErisimKapali"]is bool b&&b,r["SirketDisindaTwoAuthKapali"]as bool?,Convert.ToString(r["Email"])?.Trim()??"",Convert.ToString(r["CepTel"])?.Trim()??"",Convert.ToHexString(Hash(Convert.ToString(r["ParolaKey"])??"")));
    },ct);

    internal async Task Audit(int user,int? company,WebLoginNetworkInfo network,string outcome,Guid? session=null,CancellationToken ct=default)=>await Connection(async c=>
    {
        // Unlike Observe, this insert always runs and records the outcome the caller passes in.
        using var q=new SqlCommand("INSERT dbo.WebLoginNetworkAudit(CreatedAt,UserId,CompanyId,ClientIp,ClientPublicIp,ServerPublicIp,Inside,Outcome,SessionId,Source) VALUES(SYSUTCDATETIME(),@user,@company,@ip,@public,@server,@inside,@outcome,@session,N'Web App')",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        foreach(var(name,value) in new[]{("@user",(object)user),("@company",company),("@ip",network.ClientIp),("@public",network.ClientPublicIp),("@server",network.ServerPublicIp),("@inside",network.Inside),("@outcome",outcome),("@session",session)})q.Parameters.AddWithValue(name,value??DBNull.Value);
        return await q.ExecuteNonQueryAsync(ct);
    },ct);

    internal async Task Create(Guid id,int user,int company,byte[] binding,byte[] hash,string state,CancellationToken ct)=>await Connection(async c=>
    {
        // The serializable transaction, together with the per-user app lock below, makes
        // concurrent Create calls for one user run one after another, so the 60-second check
        // cannot be raced.
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Waits up to 5 seconds for the lock and throws 51010 if the lock is not granted. If the
        // user created a challenge within the last 60 seconds it selects 0. Otherwise it consumes
        // all of the user's earlier challenges, purges challenges that expired more than a day
        // ago, and inserts one that expires in 5 minutes. That INSERT is positional, so the VALUES
        // order must match the table's column order.
        using var q=new SqlCommand("""
DECLARE @lock int; EXEC @lock=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
IF @lock<0 THROW 51010,'Challenge lock unavailable',1;
IF EXISTS(SELECT 1 FROM dbo.WebLoginChallenge WHERE UserId=@user AND CreatedAt>DATEADD(second,-60,SYSUTCDATETIME())) SELECT 0;
ELSE BEGIN
 UPDATE dbo.WebLoginChallenge SET Consumed=1 WHERE UserId=@user;
 DELETE dbo.WebLoginChallenge WHERE ExpiresAt<DATEADD(day,-1,SYSUTCDATETIME());
 INSERT dbo.WebLoginChallenge VALUES(@id,@user,@company,@binding,@hash,@state,SYSUTCDATETIME(),DATEADD(minute,5,SYSUTCDATETIME()),0,0,0);SELECT 1;
END
""",c,tx){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        // The lock resource includes the user id, so users do not block each other.
        foreach(var(name,value) in new[]{("@resource",(object)("Web App login code "+user)),("@id",id),("@user",user),("@company",company),("@binding",binding),("@hash",hash),("@state",state)})q.Parameters.AddWithValue(name,value);
        bool allowed=Convert.ToInt32(await q.ExecuteScalarAsync(ct))==1;
        // The commit comes before the throw so the lock and transaction end either way. A
        // rate-limited caller receives status 429. The true value only satisfies Connection's
        // generic result.
        await tx.CommitAsync(ct);if(!allowed)throw new CardRuleException("Yeni kod istemeden önce 60 saniye bekleyin.",429,null);return true;
    },ct);

    internal Task<WebLoginChallengeState?> Pending(Guid id,byte[] binding,CancellationToken ct)=>Connection(async c=>
    {
        // Only live challenges are returned: unconsumed, under 5 attempts and unexpired. Ready is
        // not required.
        using var q=new SqlCommand("SELECT ProtectedState,CodeHash FROM dbo.WebLoginChallenge WHERE Id=@id AND BindingHash=@binding AND Consumed=0 AND Attempts<5 AND ExpiresAt>SYSUTCDATETIME()",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@binding",binding);
        // Returns null when no row matches.
        using var reader=await q.ExecuteReaderAsync(ct);return await reader.ReadAsync(ct)?new WebLoginChallengeState(reader.GetString(0),(byte[])reader[1]):null;
    },ct);

    internal Task<bool> ReserveSms(Guid id,byte[] binding,string previous,string state,byte[] code,CancellationToken ct)=>Connection(async c=>
    {
        // A compare-and-swap. The update happens only if the stored state equals previous under
        // binary collation, which is exact and case-sensitive, and only if the challenge is at
        // least 20 seconds old. Setting Ready=0 blocks Consume until Ready(true) is called.
        using var q=new SqlCommand("UPDATE dbo.WebLoginChallenge SET Ready=0,CodeHash=@code,ProtectedState=@state WHERE Id=@id AND BindingHash=@binding AND ProtectedState COLLATE Latin1_General_100_BIN2=@previous COLLATE Latin1_General_100_BIN2 AND Consumed=0 AND Attempts<5 AND ExpiresAt>SYSUTCDATETIME() AND CreatedAt<=DATEADD(second,-20,SYSUTCDATETIME())",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        foreach(var(name,value) in new[]{("@id",(object)id),("@binding",binding),("@previous",previous),("@state",state),("@code",code)})q.Parameters.AddWithValue(name,value);
        // True only when exactly one row changed, so a second caller holding the same previous
        // state gets false.
        return await q.ExecuteNonQueryAsync(ct)==1;
    },ct);

    internal async Task Ready(Guid id,bool ready,CancellationToken ct)=>await Connection(async c=>
    {
        // Passing false also consumes the challenge and ends it for good. This update matches on
        // id only.
        using var q=new SqlCommand("UPDATE dbo.WebLoginChallenge SET Ready=@ready,Consumed=CASE WHEN @ready=0 THEN 1 ELSE Consumed END WHERE Id=@id",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@ready",ready);return await q.ExecuteNonQueryAsync(ct);
    },ct);

    internal async Task<string?> Consume(Guid id,byte[] binding,byte[] code,CancellationToken ct)=>await Connection(async c=>
    {
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);
        // Each call counts one attempt. SET expressions see the values from before the update, so
        // Attempts>=4 catches the fifth try. For example, four wrong codes followed by a fifth
        // wrong code leaves Attempts at 5, consumes the challenge and returns NULL. A matching
        // code consumes the challenge and returns its state.
        using var q=new SqlCommand("""
DECLARE @state nvarchar(max)=NULL;
UPDATE dbo.WebLoginChallenge WITH(UPDLOCK) SET Attempts=Attempts+1,
 Consumed=CASE WHEN CodeHash=@code OR Attempts>=4 THEN 1 ELSE 0 END,
 @state=CASE WHEN CodeHash=@code THEN ProtectedState ELSE NULL END
WHERE Id=@id AND BindingHash=@binding AND Ready=1 AND Consumed=0 AND Attempts<5 AND ExpiresAt>SYSUTCDATETIME();
SELECT @state;
""",c,tx){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@binding",binding);q.Parameters.AddWithValue("@code",code);
        // The result is null for a wrong code, a failed match, or a row that is not ready. The "as
        // string" cast turns DBNull into null.
        var state=await q.ExecuteScalarAsync(ct) as string;
        await tx.CommitAsync(ct);return state;
    },ct);
    /// <summary>
    /// Missing keys and database NULLs both become an empty string.
    /// </summary>
    internal static string Field(Dictionary<string,object> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";
}
