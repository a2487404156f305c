/*
 * Declares two static Verify methods that take a manifest with expected entries, or a path, hash
 * and directory.
 */
namespace BrivoVel.Server;

internal static class ErpSourceEvidence
{
    internal static void Verify(string manifest, IReadOnlyList<string> expected)
    {
    }
}

internal static class ErpSourceFiles
{
    internal static void Verify(string path, string hash, string configurationDirectory)
    {
    }
}
