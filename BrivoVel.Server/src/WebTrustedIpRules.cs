/*
 * Maps the trusted-login IP settings endpoints. GET returns entries from two tables, trusted
 * client IPs and trusted proxies, together with the caller's resolved network info. POST adds,
 * edits or removes one entry. Validate turns the input into a single normalized address text that
 * serves as the row key. POST runs in a serializable transaction. It rechecks the caller's admin
 * flag, compares revisions for optimistic concurrency, applies the change and writes an audit row,
 * all committed together.
 */
using System.Net;
using System.Security.Claims;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Revision is the hex text returned by GET for that row. An empty or null value means the client
/// expects no stored row. Proxy selects the proxy table, and Delete selects removal.
/// </summary>
internal sealed record WebTrustedIpSave(
    string Ip,
    string Description,
    string Revision,
    bool Delete = false,
    bool Proxy = false);

internal static class WebTrustedLoginIps
{
    internal static string Validate(string value, bool proxy = false)
    {
        if (!IPAddress.TryParse(value, out var parsed))
        {
            throw new CardRuleException(
                "Geçerli bir IP adresi girin. IP aralığı kullanmayın.",
                400);
        }

        parsed = WebLoginNetwork.Normalize(parsed);
        if (parsed.Equals(IPAddress.Any) ||
            parsed.Equals(IPAddress.IPv6Any) ||
            parsed.IsIPv6Multicast ||
            (parsed.AddressFamily == AddressFamily.InterNetwork &&
             parsed.GetAddressBytes()[0] >= 224))
        {
            throw new CardRuleException(
                "Geçerli bir bağlantı IP adresi girin.",
                400);
        }
        return parsed.ToString();
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet(
            "/api/settings/trusted-login-ips",
            async (
                HttpContext context,
                ErpIdentityService identities,
                ErpDatabaseSettings settings,
                IWebLoginNetwork network,
                CancellationToken ct) =>
            {
                // Callers who fail the active-session read check get 403 before any database
                // access.
                if (!await WebActiveSessions.CanRead(context, identities, ct))
                {
                    return Results.StatusCode(403);
                }
                try
                {
                    await using var connection = new SqlConnection(settings.SystemConnectionString);
                    await connection.OpenAsync(ct);
                    // The Proxy bit tags each row's table, and ordering puts client IPs before
                    // proxies, each sorted by Ip. CONVERT style 1 renders the binary Revision as
                    // 0x-prefixed hex text, which clients send back on save.
                    var rows = await SqlRowReader.Read(
                        connection,
                        null,
                        "SELECT Ip,Description,CONVERT(varchar(18),Revision,1) Revision,CAST(0 AS bit) Proxy FROM dbo.WebTrustedLoginIp UNION ALL SELECT Ip,Description,CONVERT(varchar(18),Revision,1),CAST(1 AS bit) FROM dbo.WebTrustedLoginProxy ORDER BY Proxy,Ip",
                        settings.CommandTimeoutSeconds,
                        ct);
                    var info = await network.Resolve(context, ct);
                    return Results.Ok(new { items = rows, network = info });
                }
                catch (SqlException)
                {
                    return Results.Problem(
                        title: "Güvenli IP listesi okunamadı.",
                        statusCode: 503);
                }
            });

        app.MapPost(
            "/api/settings/trusted-login-ips",
            async (
                WebTrustedIpSave input,
                HttpContext context,
                ErpDatabaseSettings settings,
                CancellationToken ct) =>
            {
                try
                {
                    // The table name comes from two fixed literals, so the bracketed interpolation
                    // below only ever names one of them.
                    var ip = Validate(input.Ip, input.Proxy);
                    var table = input.Proxy ? "WebTrustedLoginProxy" : "WebTrustedLoginIp";
                    // An empty description is accepted; null or anything longer than 200
                    // characters returns 400.
                    if (input.Description is null || input.Description.Length > 200)
                    {
                        throw new CardRuleException(
                            "Açıklama en fazla 200 karakter olabilir.",
                            400);
                    }

                    // A missing or non-numeric erpUserId claim returns 403.
                    var user = int.TryParse(
                        context.User.FindFirstValue("erpUserId"),
                        out var parsedUser)
                        ? parsedUser
                        : (int?)null;
                    if (user is null)
                    {
                        return Results.StatusCode(403);
                    }

                    // The company is optional and is audited as NULL when the session has none.
                    var company = int.TryParse(
                        context.Session.GetString("CompanyId"),
                        out var parsedCompany)
                        ? parsedCompany
                        : (int?)null;
                    await using var connection = new SqlConnection(settings.SystemConnectionString);
                    await connection.OpenAsync(ct);
                    // Serializable isolation plus UPDLOCK,HOLDLOCK keeps the user row and the IP
                    // row, or the gap where it would be, locked until commit. Concurrent saves of
                    // the same address therefore queue, and the revision check stays valid through
                    // the write.
                    await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
                        System.Data.IsolationLevel.Serializable,
                        ct);
                    var admins = await SqlRowReader.Read(
                        connection,
                        transaction,
                        "SELECT AdminYetki FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@user",
                        settings.CommandTimeoutSeconds,
                        ct,
                        ("@user", user));
                    var admin = admins.SingleOrDefault()?.GetValueOrDefault("AdminYetki");
                    // Only a boolean true passes; a missing row, NULL or false returns 403, and
                    // the uncommitted transaction is rolled back on dispose.
                    if (admin is not true)
                    {
                        return Results.StatusCode(403);
                    }

                    var existing = await SqlRowReader.Read(
                        connection,
                        transaction,
                        $"SELECT CONVERT(varchar(18),Revision,1) Revision FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Ip=@ip",
                        settings.CommandTimeoutSeconds,
                        ct,
                        ("@ip", ip));
                    var current = Convert.ToString(existing.SingleOrDefault()?.GetValueOrDefault("Revision"));
                    // A missing row reads as "", so a new entry must arrive with an empty
                    // revision. The comparison ignores case because the values are hex. For
                    // example, a sent 0x00000000000007D1 against a stored 0x00000000000007D2 gives
                    // 409.
                    if (!string.Equals(current ?? "", input.Revision ?? "", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new CardRuleException(
                            "IP listesi değişti. Yenileyip tekrar deneyin.",
                            409);
                    }

                    // Delete runs even when no row exists and is still audited. Otherwise a
                    // missing row means INSERT, and an existing row gets only its description
                    // updated.
                    await using var command = new SqlCommand(
                        input.Delete
                            ? $"DELETE dbo.[{table}] WHERE Ip=@ip"
                            : existing.Count == 0
                                ? $"INSERT dbo.[{table}](Ip,Description,CreatedBy,CreatedAt) VALUES(@ip,@description,@user,SYSUTCDATETIME())"
                                : $"UPDATE dbo.[{table}] SET Description=@description WHERE Ip=@ip",
                        connection,
                        transaction)
                    {
                        CommandTimeout = settings.CommandTimeoutSeconds,
                    };
                    command.Parameters.AddWithValue("@ip", ip);
                    command.Parameters.AddWithValue("@description", input.Description);
                    command.Parameters.AddWithValue("@user", user);
                    await command.ExecuteNonQueryAsync(ct);
                    var network = context.Items["WebLoginNetwork"] as WebLoginNetworkInfo;
                    // Changing CommandText keeps the parameters already added, so the audit insert
                    // reuses @ip and @user.
                    command.CommandText = "INSERT dbo.WebLoginNetworkAudit(CreatedAt,UserId,CompanyId,ClientIp,ClientPublicIp,ServerPublicIp,Inside,Outcome,Source,TargetIp) VALUES(SYSUTCDATETIME(),@user,@company,@client,@public,@server,@inside,@outcome,N'Web App',@ip)";
                    // The network info is read from HttpContext.Items and may be absent. In that
                    // case the connection's remote address is used, or "" if that is also missing.
                    command.Parameters.AddWithValue(
                        "@client",
                        network?.ClientIp ?? context.Connection.RemoteIpAddress?.ToString() ?? "");
                    command.Parameters.AddWithValue(
                        "@public",
                        (object?)network?.ClientPublicIp ?? DBNull.Value);
                    command.Parameters.AddWithValue(
                        "@server",
                        (object?)network?.ServerPublicIp ?? DBNull.Value);
                    command.Parameters.AddWithValue(
                        "@inside",
                        (object?)network?.Inside ?? DBNull.Value);
                    command.Parameters.AddWithValue("@company", (object?)company ?? DBNull.Value);
                    command.Parameters.AddWithValue(
                        "@outcome",
                        input.Proxy
                            ? input.Delete
                                ? "proxy_removed"
                                : "proxy_saved"
                            : input.Delete
                                ? "trusted_ip_removed"
                                : "trusted_ip_saved");
                    await command.ExecuteNonQueryAsync(ct);
                    // One commit covers the change and its audit row; any earlier return or
                    // exception leaves both uncommitted.
                    await transaction.CommitAsync(ct);
                    return Results.NoContent();
                }
                catch (CardRuleException error)
                {
                    // Carries the rule's own status: 400 for invalid input and 409 for a revision
                    // mismatch.
                    return Results.Problem(title: error.Message, statusCode: error.Status);
                }
                catch (SqlException)
                {
                    return Results.Problem(
                        title: "Güvenli IP kaydedilemedi.",
                        statusCode: 503);
                }
            });
    }
}
