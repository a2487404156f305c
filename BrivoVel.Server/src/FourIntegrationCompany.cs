/*
 * Validates, protects and loads a company's integration settings, keeping the VisionPlus password
 * encrypted with ASP.NET Core data protection. ValidateChanges checks explicitly sent service
 * addresses and swaps an explicitly sent password for its protected form inside the changes
 * dictionary. Read loads the company row and unprotects the password under the same purpose
 * string. Version fingerprints the loaded profile.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class FourIntegrationCompany
{
    /// <summary>
    /// Changing this purpose makes every stored password fail to unprotect, so Read returns a 409
    /// until each password is saved again.
    /// </summary>
    private const string Purpose = "Quantum.VisionPlus.CompanyPassword.v1";
    internal static readonly string[] AddressFields = ["MelratorServiceUrl", "VisionPlusAuthServiceUrl", "VisionPlusCustomerServiceUrl", "VisionPlusItemServiceUrl", "VisionPlusSalesServiceUrl"];

    internal static Uri Address(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Entegrasyon servis adresi geçerli bir HTTP/HTTPS adresi olmalıdır.");
        return uri;
    }

    internal static void ValidateChanges(Dictionary<string, object?> changes, IEnumerable<string> explicitKeys, IDataProtectionProvider? protection)
    {
        var explicitSet = explicitKeys.ToHashSet(StringComparer.Ordinal);
        // Only keys named in explicitKeys are checked; empty or non-string values skip validation.
        foreach (var field in AddressFields)
            if (explicitSet.Contains(field) && changes.GetValueOrDefault(field) is string value && value.Length > 0)
                Address(value);
        if (explicitSet.Contains("VisionPlusPassword") && changes.GetValueOrDefault("VisionPlusPassword") is string password)
        {
            if (password.Length > 1000) throw new ArgumentException("VisionPlus parolası en fazla 1000 karakter olabilir.");
            // An empty password stays empty and needs no protector; any other value is overwritten
            // in place with ciphertext.
            changes["VisionPlusPassword"] = password == "" ? "" : (protection ?? throw new InvalidOperationException("Parola koruması kullanılamıyor.")).CreateProtector(Purpose).Protect(password);
        }
    }

    /// <summary>
    /// Only keys starting with "VisionPlus" feed the hash, so MelratorServiceUrl changes never
    /// alter it.
    /// </summary>
    internal static string Version(Dictionary<string, object?> profile) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(profile.Where(pair => pair.Key.StartsWith("VisionPlus", StringComparison.Ordinal)).ToDictionary(pair => pair.Key, pair => pair.Value))));

    internal static async Task<Dictionary<string, object?>> Read(SqlConnection system, BankContext context, int timeout, IDataProtectionProvider? protection, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(system, null, "SELECT MelratorServiceUrl,VisionPlusAuthServiceUrl,VisionPlusCustomerServiceUrl,VisionPlusItemServiceUrl,VisionPlusSalesServiceUrl,VisionPlusUserName,VisionPlusPassword,VisionPlusCompany,VisionPlusBranch FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", context.CompanyId), ("@company", context.Company));
        // Matching both ID and company code means a mismatched context finds no row and is denied.
        var profile = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var stored = Convert.ToString(profile.GetValueOrDefault("VisionPlusPassword")) ?? "";
        try
        {
            profile["VisionPlusPassword"] = stored == "" ? "" : (protection ?? throw new InvalidOperationException("Parola koruması kullanılamıyor.")).CreateProtector(Purpose).Unprotect(stored);
        }
        catch (CryptographicException)
        {
            // Ciphertext made under other keys or another purpose becomes a 409 rule error.
            throw new CardRuleException("VisionPlus parolasını şirket kartında yeniden kaydedin.", 409, null);
        }
        return profile;
    }
}
