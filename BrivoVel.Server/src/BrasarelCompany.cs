/*
 * Loads a company's Brasarel settings from the system database row that matches both the company
 * ID and the company code, and encrypts or decrypts the stored password with ASP.NET Core Data
 * Protection. Row is the shared lookup. Metadata reports the settings without decrypting, while
 * Read decrypts the password, fills in a default address and can reject incomplete settings.
 * Protect and Read must keep the same protector purpose, or stored passwords stop decrypting.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class BrasarelCompany
{
    /// <summary>
    /// PasswordSet only says whether stored ciphertext exists; the password itself is never
    /// exposed.
    /// </summary>
    internal sealed record Profile(string UserName, string CustomerNo, bool PasswordSet);

    // Brasarel credentials are kept symmetric-encrypted so database reads and
    // backups do not reveal them.
    internal static string Protect(string value, IDataProtectionProvider protection)
    {
        // The length check runs first, so an over-long value is rejected before the empty case. An
        // empty value is stored as an empty string rather than encrypted, which Metadata and Read
        // treat as no password.
        if (value.Length > 1000) throw new ArgumentException("Brasarel şifresi en fazla 1000 karakter olabilir.");
        return value == "" ? "" : protection.CreateProtector("Quantum.Brasarel.CompanyPassword.v1").Protect(value);
    }

    private static async Task<Dictionary<string, object?>> Row(
        SqlConnection system, BankContext scope, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(
            system, null,
            "SELECT BrasarelServiceUrl,BrasarelUserName,BrasarelPassword,BrasarelCustomerNo,TicariUnvani " +
            "FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct,
            ("@id", scope.CompanyId), ("@company", scope.Company));
        // No matching row, as when the ID belongs to another company code, denies access;
        // SingleOrDefault throws if more than one row matches.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal static async Task<Profile> Metadata(
        SqlConnection system, BankContext scope, int timeout, CancellationToken ct)
    {
        var row = await Row(system, scope, timeout, ct);
        return new(
            Convert.ToString(row["BrasarelUserName"]) ?? "",
            Convert.ToString(row["BrasarelCustomerNo"]) ?? "",
            !string.IsNullOrEmpty(Convert.ToString(row["BrasarelPassword"])));
    }

    /// <summary>
    /// With requireComplete false, missing user, password or customer number is allowed, and the
    /// address is not passed to BrasarelClient.Address.
    /// </summary>
    internal static async Task<BrasarelConnection> Read(
        SqlConnection system, BankContext scope, int timeout,
        IDataProtectionProvider protection, CancellationToken ct,
        bool requireComplete = true)
    {
        var row = await Row(system, scope, timeout, ct);
        // Missing or null columns read as empty strings.
        string Value(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        var stored = Value("BrasarelPassword");
        string password;
        try
        {
            // Unprotect throws CryptographicException when the ciphertext was made with other keys
            // or another purpose. That is turned into a message asking the user to save the
            // password again, even when requireComplete is false.
            password = stored == "" ? "" :
                protection.CreateProtector("Quantum.Brasarel.CompanyPassword.v1").Unprotect(stored);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new CardRuleException(
                "Brasarel şifresi çözülemiyor. Şirket kartında şifreyi yeniden kaydedin.");
        }
        var configuredAddress = Value("BrasarelServiceUrl").Trim();
        // A blank or whitespace-only configured address falls back to the built-in default.
        var connection = new BrasarelConnection(
            configuredAddress is { Length: > 0 } ? configuredAddress : "http://203.0.113.10:1313/ws.asmx",
            Value("BrasarelUserName"), password,
            Value("BrasarelCustomerNo"), Value("TicariUnvani"));
        if (requireComplete && (connection.UserName == "" || connection.Password == "" || connection.CustomerNo == ""))
        {
            throw new CardRuleException(
                "Şirket Tanımları > E-Entegratör Bilgileri > Brasarel Bağlantısı alanlarını tamamlayın.");
        }
        if (requireComplete) BrasarelClient.Address(connection.Address);
        return connection;
    }
}
