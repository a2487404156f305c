namespace BrivoVel.Server;

/// <summary>
/// Where the SHA-256 of the platform access key is kept: Platform:AccessKeyFile, or
/// App_Data/platform-access-key.sha256 under the content root.
/// </summary>
internal static class AccessKeyStore
{
    internal static string FilePath(IConfiguration configuration, string contentRoot) =>
        Path.GetFullPath(configuration["Platform:AccessKeyFile"] is { Length: > 0 } path ? path : Path.Combine("App_Data", "platform-access-key.sha256"), contentRoot);
}
