namespace BrivoVel.Application;

/// <summary>
/// Automatic update manifest modeli.
/// </summary>
public sealed record AutomaticUpdateManifest(
    string Version,
    string PackageUrl,
    string Sha256,
    long Size,
    DateTimeOffset PublishedAt,
    string MinimumUpdaterVersion);

/// <summary>
/// Payload ve imzanın taşındığı zarf.
/// </summary>
public sealed record SignedUpdateEnvelope(string Payload, string Signature);
