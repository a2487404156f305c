using System.Security.Cryptography;
using System.Text;

namespace BrivoVel.Server;

/// <summary>
/// Gives the hash the access-key login compares with. A key given in Platform:AccessKey (as the
/// start script sets it) replaces the stored hash; otherwise the stored one is used. With neither,
/// the result is null and /api/auth/login answers 503.
/// </summary>
internal static class AccessKeyBootstrap
{
    internal static byte[]? Ensure(IServiceProvider services, IConfiguration configuration, string contentRoot, string path, ILogger logger, bool development, bool demoMode)
    {
        if (configuration["Platform:AccessKey"] is { Length: > 0 } key)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Convert.ToHexString(hash));
            return hash;
        }
        if (File.Exists(path))
        {
            try { if (Convert.FromHexString(File.ReadAllText(path).Trim()) is { Length: 32 } stored) return stored; }
            catch (FormatException) { }
            logger.LogError("Platform access key file {Path} is not a SHA-256 hash.", path);
            return null;
        }
        if (!demoMode) logger.LogWarning("No platform access key: set Platform:AccessKey (Start-Platform.cmd does) to enable local sign-in.");
        return null;
    }
}
