/*
 * Issues and checks short-lived, data-protected tickets that carry a verified license account
 * between requests. Issue serializes the account to JSON and protects it. Read reverses that and
 * accepts the result only while it is fresh and bound to the current configuration.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace BrivoVel.Server;

sealed record VerifiedLicenseAccount(string UserName, MatchedLicenseCustomer Customer,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, string Scope);

sealed class WebLicenseRegistrationTickets
{
    private readonly IDataProtector protector;
    private readonly IConfiguration configuration;

    public WebLicenseRegistrationTickets(IDataProtectionProvider protection, IConfiguration configuration)
    {
        this.configuration = configuration;
        protector = protection.CreateProtector("Quantum.WebApp.CenterRegistration.v3");
    }

    /// <summary>
    /// This is a hash of the SystemDb connection string, the authority URL and the SOAP namespace.
    /// Changing any of them makes every ticket issued earlier fail the scope check.
    /// </summary>
    private string Scope =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(configuration.GetConnectionString("SystemDb") + "|"
                + configuration["Licensing:AuthorityUrl"] + "|"
                + (configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/"))));

    internal string Issue(string user, MatchedLicenseCustomer customer, DateTimeOffset now)
        => protector.Protect(JsonSerializer.Serialize(new VerifiedLicenseAccount(user, customer,
            now, now.AddMinutes(10), Scope)));

    internal VerifiedLicenseAccount? Read(string ticket, DateTimeOffset now)
    {
        // A blank ticket, or one longer than 1048576 characters, returns null without being
        // unprotected.
        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > 1048576) return null;
        try
        {
            var account = JsonSerializer.Deserialize<VerifiedLicenseAccount>(protector.Unprotect(ticket));
            // A null deserialization or a non-positive customer id fails the pattern check. Up to
            // 30 seconds of future IssuedAt is tolerated. For example, a ticket issued at 12:00
            // expires at 12:10, so a read at 12:10 returns null. A lifetime over 10 minutes is
            // also rejected.
            return account is not { Customer.Id: > 0 } || account.Scope != Scope
                || account.IssuedAt > now.AddSeconds(30) || account.ExpiresAt <= now
                || account.ExpiresAt > account.IssuedAt.AddMinutes(10)
                || string.IsNullOrWhiteSpace(account.UserName) ? null : account;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or JsonException or FormatException) { return null; }
    }
}
