using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Resolves the caller's network for the login checks. X-Forwarded-For is read only when the
/// connection comes from a trusted proxy; the login counts as inside when the client address or
/// its proven public address is a trusted login IP. Inside stays null when the lists can't be read.
/// </summary>
internal sealed class WebLoginNetwork(WebLoginSecurityStore store, ErpDatabaseSettings settings, IConfiguration configuration) : IWebLoginNetwork
{
    internal static IPAddress? Normalize(IPAddress? ip) => ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip;

    internal static bool Public(IPAddress ip)
    {
        ip = Normalize(ip)!;
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.None) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6None)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return !(b[0] == 10 || b[0] == 0 || b[0] >= 224 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
        }
        return !(ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.IsIPv6UniqueLocal);
    }

    public async Task<WebLoginNetworkInfo> Resolve(HttpContext context, CancellationToken ct)
    {
        var client = Normalize(context.Connection.RemoteIpAddress)?.ToString() ?? "";
        var server = configuration["Licensing:ServerPublicIp"] is { Length: > 0 } configured ? configured : null;
        if (!settings.Configured) return new(client, Proven(context, client), server, null);
        try
        {
            if (await store.Proxy(client, ct) && ((string?)context.Request.Headers["X-Forwarded-For"])?.Split(',').LastOrDefault()?.Trim() is { } forwarded && IPAddress.TryParse(forwarded, out var address))
                client = Normalize(address)!.ToString();
            var clientPublic = Proven(context, client);
            return new(client, clientPublic, server, await store.Trusted(client, ct) || clientPublic is not null && await store.Trusted(clientPublic, ct));
        }
        catch (SqlException) { return new(client, Proven(context, client), server, null); }
    }

    // A public client address stands for itself; a private one needs the proof made through WebPublicIpProof.
    private static string? Proven(HttpContext context, string client) =>
        WebPublicIpProof.Read(context) ?? (IPAddress.TryParse(client, out var ip) && Public(ip) ? client : null);
}
