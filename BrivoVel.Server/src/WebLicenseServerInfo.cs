/*
 * Derives this server's license identity and builds the license-check request that carries it.
 * Identity hashes the machine name, the Windows MachineGuid and the SQL binding from the license
 * store. Request combines the caller's id and identities with the server IP, the machine and user
 * names, the application version and the company list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrivoVel.Server;

sealed class WebLicenseServerInfo(WebServerLicenseStore store, SqlCompanyCatalog companies,
    IConfiguration configuration, IHttpContextAccessor context)
{
    internal async Task<(string Server, string Sql)> Identity(CancellationToken ct)
    {
        var sql = await store.Binding(ct);
        var machine = "";
        // On non-Windows systems, or when the registry value is missing, the machine part is
        // empty. The identity then rests on the machine name and SQL binding alone.
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string ?? "";
        }
        // The result is the uppercase hex of SHA-256, 64 characters long. A change in any of the
        // three parts yields a different identity.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.MachineName + "|" + machine + "|" + sql)));
        return (id, sql);
    }

    internal async Task<Contracts.WebPlatformLisansKontrolIstegi> Request(
        string id, string server, string sql, bool activation, string erpUser, CancellationToken ct)
    {
        var ip = configuration["Licensing:ServerPublicIp"] ?? "";
        // Without a configured public IP, the first non-loopback IPv4 address of the host is used.
        // A DNS SocketException, or no such address, leaves the IP empty.
        if (string.IsNullOrWhiteSpace(ip))
        {
            try
            {
                var name = Dns.GetHostName();
                var addresses = await Dns.GetHostAddressesAsync(name, ct);
                ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(a))?.ToString() ?? "";
            }
            catch (SocketException) { ip = ""; }
        }
        var companyRows = await companies.ListAsync(ct);
        // Each call gets a fresh request number. When erpUser is null, the current HTTP user's
        // name is used, and then empty. A missing assembly version also becomes empty.
        return new Contracts.WebPlatformLisansKontrolIstegi
        {
            IstekNo = Guid.NewGuid().ToString("D"),
            LisansAnahtari = id,
            SunucuKimligi = server,
            SqlKimligi = sql,
            SunucuIp = ip,
            PcAdi = Environment.MachineName,
            KullaniciAdi = Environment.UserName,
            ErpKullaniciAdi = erpUser ?? context.HttpContext?.User.Identity?.Name ?? "",
            UygulamaSurumu = typeof(WebLicenseServerInfo).Assembly.GetName().Version?.ToString() ?? "",
            Aktivasyon = activation,
            Sirketler = [.. companyRows.Select(c => new Contracts.WebPlatformLisansSirket
            {
                Id = c.Id, Kod = c.Code, Unvan = c.Name, Yil = c.Year
            })]
        };
    }
}
