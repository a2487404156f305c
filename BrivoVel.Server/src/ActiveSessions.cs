/*
 * Serves a GET endpoint that lists the unexpired web license sessions of the caller's license,
 * marking which are locked and which is the caller's own. The handler checks in order:
 * authentication, admin rights through the identity service, an allowed license seat in the
 * request items, and the license and session claims. Only then does it query the system database.
 * Each row adds the user's names and the network details from that session's latest sign-in or
 * network-change audit entry.
 */
using System.Security.Claims;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record WebActiveSession(
    int UserId,
    string UserName,
    string DisplayName,
    int? CompanyId,
    DateTime StartedAt,
    DateTime LastActivityAt,
    DateTime ExpiresAt,
    bool Locked,
    bool Current,
    string? ClientIp = null,
    string? ClientPublicIp = null,
    string? ServerPublicIp = null,
    bool? Inside = null);

/// <summary>
/// Sunucu lisans koltuğunu şu anda dolduran Web oturumlarını okur. Liste yalnız ERP yöneticilerine açıktır.
/// </summary>
internal static class WebActiveSessions
{
    /// <summary>
    /// Short-circuits: an unauthenticated user or an erpUserId claim that is not an integer returns
    /// false without a lookup. Only an identity that is found and has Admin set to true passes.
    /// </summary>
    internal static async Task<bool> CanRead(HttpContext context, ErpIdentityService identities, CancellationToken ct)
        => context.User.Identity?.IsAuthenticated == true &&
           int.TryParse(context.User.FindFirstValue("erpUserId"), out int id) &&
           await identities.FindAsync(id, ct) is { Admin: true };

    internal static async Task<IReadOnlyList<WebActiveSession>> Read(
        ErpDatabaseSettings settings, string license, Guid current, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        // A session counts as locked if LockedAt is set or it has been idle at least @lock
        // minutes. For example, last seen at 10:00 with now at 10:05 and @lock 5 gives locked. A
        // missing user row gives empty names, and OUTER APPLY keeps sessions that have no audit
        // row, with null network fields. The most recently active sessions come first.
        command.CommandText = """
            DECLARE @now datetime2=SYSUTCDATETIME();
            SELECT s.UserId,COALESCE(u.KullaniciAdi,N''),COALESCE(u.AdiSoyadi,N''),s.CompanyId,
                   s.CreatedAt,s.LastSeenAt,s.ExpiresAt,
                   CONVERT(bit,CASE WHEN s.LockedAt IS NOT NULL OR s.LastSeenAt<=DATEADD(minute,-@lock,@now) THEN 1 ELSE 0 END),
                   CONVERT(bit,CASE WHEN s.SessionId=@current THEN 1 ELSE 0 END),n.ClientIp,n.ClientPublicIp,n.ServerPublicIp,n.Inside
            FROM dbo.WebLicenseSession s LEFT JOIN dbo.Kullanicilar u ON u.ID=s.UserId
            OUTER APPLY(SELECT TOP(1) ClientIp,ClientPublicIp,ServerPublicIp,Inside FROM dbo.WebLoginNetworkAudit a WHERE a.SessionId=s.SessionId AND a.UserId=s.UserId AND a.Outcome IN(N'signed_in',N'network_changed') ORDER BY a.Id DESC) n
            WHERE s.LicenseId=@license AND s.ExpiresAt>@now
            ORDER BY s.LastSeenAt DESC,s.CreatedAt DESC,s.UserId;
            """;
        command.Parameters.AddWithValue("@license", license);
        command.Parameters.AddWithValue("@current", current);
        // Idle minutes after which a session is reported as locked.
        command.Parameters.AddWithValue("@lock", 5);
        var result = new List<WebActiveSession>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(new WebActiveSession(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetInt32(3),
                Utc(4), Utc(5), Utc(6), reader.GetBoolean(7), reader.GetBoolean(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetBoolean(12)));
        return result;

        // Local function that marks the stored values as UTC; they are written against
        // SYSUTCDATETIME, but the reader returns them without a kind.
        DateTime Utc(int index) => DateTime.SpecifyKind(reader.GetDateTime(index), DateTimeKind.Utc);
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/licensing/sessions",
            async (HttpContext context, ErpIdentityService identities,
                ErpDatabaseSettings settings, CancellationToken ct) =>
            {
                // The body holds per-user session data, so caches must not keep it.
                context.Response.Headers.CacheControl = "no-store";
                if (context.User.Identity?.IsAuthenticated != true)
                    return Results.Unauthorized();
                // Authenticated non-admins get 403 with a JSON error message rather than an empty
                // list.
                if (!await CanRead(context, identities, ct))
                    return Results.Json(new { error = "Aktif oturumları görüntülemek için ERP yönetici yetkisi gerekir." }, statusCode: 403);
                // A missing or disallowed seat, like absent license or session claims below,
                // answers 503 rather than an authorization error.
                if (context.Items["webLicenseSeat"] is not LicenseSeat seat || !seat.Allowed)
                    return Results.StatusCode(503);
                string? license = context.User.FindFirstValue("webLicenseId");
                if (string.IsNullOrEmpty(license) ||
                    !Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out Guid current))
                    return Results.StatusCode(503);
                IReadOnlyList<WebActiveSession> sessions = await Read(settings, license, current, ct);
                // Includes the server's current UTC time alongside the sessions.
                return Results.Ok(new { sessions, serverUtc = DateTime.UtcNow });
            });
    }
}
