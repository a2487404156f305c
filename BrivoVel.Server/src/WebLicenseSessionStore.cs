/*
 * Stores web license seats as rows of dbo.WebLicenseSession in the system database, one row per
 * signed-in browser session. Acquire and Check run the same batch inside a transaction that holds
 * one application lock, so every seat decision on any license waits for the one before it. A
 * session stays active until ExpiresAt, which is set DurationMinutes ahead on admission and on
 * each touch by ActivityState. Lock marks a session locked, ActivityState refuses to refresh a
 * locked or idle session unless told to unlock it, and Release deletes the row outright.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class WebLicenseSessionStore(ErpDatabaseSettings settings)
{internal const string Claim="webLicenseSession";internal const string DecisionItem="webLicenseDecision";
 internal const int DurationMinutes=240, LockMinutes=5;
 internal Task<LicenseSeat> Acquire(string license,Guid session,int user,int? company,
  int limit,CancellationToken ct)=>Execute(license,session,user,company,limit,true,ct);
 internal Task<LicenseSeat> Check(string license,Guid session,int user,int? company,
  int limit,CancellationToken ct)=>Execute(license,session,user,company,limit,false,ct);
 private async Task<LicenseSeat> Execute(string license,Guid session,int user,int? company,
  int limit,bool acquire,CancellationToken ct)
 {
  // Out-of-range limits, an empty session id or a non-positive user are denied without opening a
  // connection, reporting zero seats used.
  if(limit<1||limit>100000||session==Guid.Empty||user<=0) return new LicenseSeat(false,0,limit);
  await using SqlConnection connection=new(settings.SystemConnectionString);
  await connection.OpenAsync(ct);
  // The app lock below is owned by this transaction, so it is held until CommitAsync or until
  // disposal rolls back, and concurrent Execute calls cannot both pass the capacity count.
  await using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(ct);
  await using SqlCommand command=connection.CreateCommand();
  command.Transaction=transaction;
  command.CommandTimeout=settings.CommandTimeoutSeconds;
  // Capacity excludes the caller's own rows, so a user signing in again replaces their old session
  // instead of being blocked. With limit 2 and active sessions for users A and B, a new A session
  // sees 1 other and is admitted, its old row gaining ExpiresAt and ReplacedAt of now; a user C
  // sees 2, is denied and nothing changes. Check passes acquire false, so it only reports whether
  // the row is still active, the license's active count, and whether ReplacedAt marks it
  // superseded.
  command.CommandText="""
DECLARE @lockResult int;
EXEC @lockResult=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
IF @lockResult<0 THROW 51001, 'Web App license session lock unavailable.', 1;
DECLARE @now datetime2=SYSUTCDATETIME();
DECLARE @exists bit=0,@used int,@replaced bit=0;
-- SystemDb user ownership is shared across companies and licenses.
-- Repair legacy duplicates by retaining the newest active ticket.
;WITH active AS (
 SELECT ExpiresAt,ReplacedAt,ROW_NUMBER() OVER(ORDER BY CreatedAt DESC,SessionId DESC,LicenseId DESC) AS position
 FROM dbo.WebLicenseSession WHERE UserId=@user AND ExpiresAt>@now
)
UPDATE active SET ExpiresAt=@now,ReplacedAt=@now WHERE position>1;
IF EXISTS(SELECT 1 FROM dbo.WebLicenseSession WHERE LicenseId=@license AND SessionId=@session AND UserId=@user AND ExpiresAt>@now) SET @exists=1;
SELECT @used=COUNT(*) FROM dbo.WebLicenseSession WHERE LicenseId=@license AND ExpiresAt>@now;
IF @exists=0 AND @acquire=1
 AND NOT EXISTS(SELECT 1 FROM dbo.WebLicenseSession WHERE LicenseId=@license AND SessionId=@session)
 AND (SELECT COUNT(*) FROM dbo.WebLicenseSession WHERE LicenseId=@license AND ExpiresAt>@now AND UserId<>@user)<@limit
BEGIN
 -- Replacement and admission commit together; capacity failure leaves the old ticket intact.
 UPDATE dbo.WebLicenseSession SET ExpiresAt=@now,ReplacedAt=@now
  WHERE UserId=@user AND ExpiresAt>@now;
 INSERT dbo.WebLicenseSession(LicenseId,SessionId,UserId,CompanyId,CreatedAt,LastSeenAt,ExpiresAt,Source)
 VALUES(@license,@session,@user,@company,@now,@now,DATEADD(minute,@duration,@now),N'Web App');
 SET @exists=1;
 SELECT @used=COUNT(*) FROM dbo.WebLicenseSession WHERE LicenseId=@license AND ExpiresAt>@now;
END;
IF @exists=1 UPDATE dbo.WebLicenseSession SET CompanyId=@company
 WHERE LicenseId=@license AND SessionId=@session AND UserId=@user;
IF EXISTS(SELECT 1 FROM dbo.WebLicenseSession WHERE LicenseId=@license AND SessionId=@session AND UserId=@user AND ReplacedAt IS NOT NULL) SET @replaced=1;
SELECT @exists,@used,@replaced;
""";
  // This fixed name is the lock resource for all licenses, so seat decisions are serialized
  // globally rather than per license.
  command.Parameters.AddWithValue("@resource","Web App license seats");
  command.Parameters.AddWithValue("@license",license);command.Parameters.AddWithValue("@session",session);
  // Company is typed explicitly so a null company is sent as a typed SQL NULL.
  command.Parameters.AddWithValue("@user",user);command.Parameters.Add("@company",System.Data.SqlDbType.Int).Value=(object?)company??DBNull.Value;
  command.Parameters.AddWithValue("@limit",limit);command.Parameters.AddWithValue("@acquire",acquire);
  command.Parameters.AddWithValue("@duration",DurationMinutes);
  LicenseSeat result;
  // The batch's last SELECT yields exists, used and replaced; the reader is closed in its own
  // block before the commit.
  await using(SqlDataReader reader=await command.ExecuteReaderAsync(ct)){await reader.ReadAsync(ct);
   result=new(reader.GetBoolean(0),reader.GetInt32(1),limit,reader.GetBoolean(2));}
  await transaction.CommitAsync(ct);
  return result;
 }
 /// <summary>
 /// Yields only LastSeenAt, or null when no active row matches.
 /// </summary>
 internal async Task<DateTime?> Activity(string license,Guid session,int user,bool touch,bool unlock,CancellationToken ct)
  =>(await ActivityState(license,session,user,touch,unlock,ct))?.LastSeenAt;
 internal async Task<WebSessionActivity?> ActivityState(string license,Guid session,int user,bool touch,bool unlock,CancellationToken ct)
 {
  await using SqlConnection connection=new(settings.SystemConnectionString);await connection.OpenAsync(ct);
  await using SqlCommand command=connection.CreateCommand();command.CommandTimeout=settings.CommandTimeoutSeconds;
  // A touch extends expiry and clears LockedAt only when unlock is set, or when the row is
  // unlocked and was seen within LockMinutes. For example, a row last seen 6 minutes ago is left
  // unchanged by a touch without unlock, so its LastSeenAt keeps showing the idle time.
  command.CommandText="""
DECLARE @now datetime2=SYSUTCDATETIME();
IF @touch=1
 UPDATE dbo.WebLicenseSession SET LastSeenAt=@now,ExpiresAt=DATEADD(minute,@duration,@now),LockedAt=NULL
 WHERE LicenseId=@license AND SessionId=@session AND UserId=@user AND ExpiresAt>@now
  AND (@unlock=1 OR (LockedAt IS NULL AND LastSeenAt>DATEADD(minute,-@lock,@now)));
SELECT LastSeenAt,LockedAt FROM dbo.WebLicenseSession
 WHERE LicenseId=@license AND SessionId=@session AND UserId=@user AND ExpiresAt>@now;
""";
  command.Parameters.AddWithValue("@license",license);command.Parameters.AddWithValue("@session",session);
  command.Parameters.AddWithValue("@user",user);command.Parameters.AddWithValue("@touch",touch);
  command.Parameters.AddWithValue("@unlock",unlock);
  command.Parameters.AddWithValue("@duration",DurationMinutes);command.Parameters.AddWithValue("@lock",LockMinutes);
  await using SqlDataReader reader=await command.ExecuteReaderAsync(ct);
  // The database returns a kind-less value written from SYSUTCDATETIME, so it is marked UTC here.
  return await reader.ReadAsync(ct) ? new WebSessionActivity(
   DateTime.SpecifyKind(reader.GetDateTime(0),DateTimeKind.Utc),!reader.IsDBNull(1)) : null;
 }
 internal async Task<bool> Lock(string license,Guid session,int user,CancellationToken ct)
 {
  await using SqlConnection connection=new(settings.SystemConnectionString);await connection.OpenAsync(ct);
  // COALESCE keeps the first lock time; the result is true only when exactly one active row
  // matched.
  await using SqlCommand command=new("UPDATE dbo.WebLicenseSession SET LockedAt=COALESCE(LockedAt,SYSUTCDATETIME()) WHERE LicenseId=@license AND SessionId=@session AND UserId=@user AND ExpiresAt>SYSUTCDATETIME()",connection){CommandTimeout=settings.CommandTimeoutSeconds};
  command.Parameters.AddWithValue("@license",license);command.Parameters.AddWithValue("@session",session);
  command.Parameters.AddWithValue("@user",user);
  return await command.ExecuteNonQueryAsync(ct)==1;
 }
 internal async Task Release(string license,Guid session,int user,CancellationToken ct)
 {
  await using SqlConnection connection=new(settings.SystemConnectionString);
  await connection.OpenAsync(ct);
  await using SqlCommand command=connection.CreateCommand();
  command.CommandTimeout=settings.CommandTimeoutSeconds;
  // Deletes the row whether or not it has expired.
  command.CommandText="DELETE dbo.WebLicenseSession WHERE LicenseId=@license AND SessionId=@session AND UserId=@user";
  command.Parameters.AddWithValue("@license",license);
  command.Parameters.AddWithValue("@session",session);command.Parameters.AddWithValue("@user",user);
  await command.ExecuteNonQueryAsync(ct);
 }
}
internal sealed record WebSessionActivity(DateTime LastSeenAt,bool Locked);
