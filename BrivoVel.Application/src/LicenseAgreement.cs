/*
 * Hashes agreement texts and checks that accepted receipts cover the current agreements. Matches
 * needs exactly three documents and three receipts of distinct types, and each document must have
 * an accepted receipt with equal type, version and hash.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
namespace BrivoVel.Application;

public sealed record LicenseAgreementDocument(string Type,string Version,string Sha256,string Text);
public sealed record LicenseAgreementReceipt(string Type,string Version,string Sha256,bool Accepted);

public static class LicenseAgreementRules
{
    public static string Normalize(string text) => text.Replace("\r\n","\n").Replace("\r","\n").Trim();
    /// <summary>
    /// Normalizing first makes CRLF and LF copies of the same text hash alike, and the result is
    /// lowercase hex.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(text)))).ToLowerInvariant();
    public static string NewRegistrationNumber() => "WEB-"+Guid.NewGuid().ToString("N").ToUpperInvariant();
    public static bool Matches(IReadOnlyList<LicenseAgreementDocument>current,IReadOnlyList<LicenseAgreementReceipt>? receipts)
        => current.Count==3 && receipts is {Count:3} && receipts.All(r=>r is not null) && receipts.Select(r=>r.Type).Distinct(StringComparer.Ordinal).Count()==3
           && current.All(d=>receipts.Any(r=>r.Type==d.Type&&r.Version==d.Version&&r.Sha256==d.Sha256&&r.Accepted));
}
