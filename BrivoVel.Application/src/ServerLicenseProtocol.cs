/*
 * Builds, signs and checks license decisions tied to a specific challenge. A decision is turned
 * into Base64 JSON by Encode and signed with RSA-PSS over SHA-256 by Sign. Accept calls Verify on
 * that Base64 text, then decodes it and matches each challenge field, the user limit and a tight
 * time window. Any signature, format or range failure yields false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record ServerLicenseChallenge(string LicenseId, string Nonce, string ServerKey, string DatabaseBinding);

public sealed record ServerLicenseProof(string Payload, string Signature);

public sealed record ServerLicenseDecision(
    string LicenseId,
    string Nonce,
    string ServerKey,
    string DatabaseBinding,
    bool Allowed,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int UserLimit = 0)
{
    public int? WebPackage { get; init; }
}

public static class ServerLicenseProtocol
{
    /// <summary>
    /// Produces the exact text that Sign and Verify operate on, so a proof's payload must stay
    /// byte-for-byte as encoded.
    /// </summary>
    public static string Encode<T>(T value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// PSS padding is randomized, so signing the same payload twice gives different signatures.
    /// </summary>
    public static string Sign(string payload, RSA key)
        => Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    public static bool Verify(string payload, string signature, RSA key)
    {
        // Null or oversized input is rejected before any decoding or hashing.
        if (payload is null || signature is null || payload.Length > 16000 || signature.Length > 2048) return false;
        try
        {
            // A malformed Base64 signature throws FormatException, which is caught and reported as
            // false.
            return key.VerifyData(System.Text.Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException) { return false; }
    }

    public static bool Accept(ServerLicenseProof proof, RSA authority, ServerLicenseChallenge request, DateTimeOffset now)
    {
        if (!Verify(proof.Payload, proof.Signature, authority)) return false;
        try
        {
            var payload = JsonSerializer.Deserialize<ServerLicenseDecision>(Convert.FromBase64String(proof.Payload));
            // A JSON "null" payload fails through the null-conditional check, and a UserLimit of 0
            // is rejected. With now at 12:00:00, IssuedAt must fall between 11:59:00 and 12:00:30,
            // and ExpiresAt must be after 12:00:00 and within two minutes of IssuedAt. WebPackage
            // is not checked.
            return payload?.Allowed == true
                && payload.UserLimit is > 0 and <= 100_000
                && payload.LicenseId == request.LicenseId
                && payload.Nonce == request.Nonce
                && payload.ServerKey == request.ServerKey
                && payload.DatabaseBinding == request.DatabaseBinding
                && payload.IssuedAt <= now.AddSeconds(30)
                && payload.IssuedAt >= now.AddMinutes(-1)
                && payload.ExpiresAt > now
                && payload.ExpiresAt <= payload.IssuedAt.AddMinutes(2);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentOutOfRangeException) { return false; }
    }
}
