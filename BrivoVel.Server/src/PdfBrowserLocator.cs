/*
 * Finds an executable path for Edge or Chrome. A configured path is tried first, then the usual
 * install folders, then, on Windows only, the App Paths registry entries. The first candidate that
 * exists on disk wins.
 */
namespace BrivoVel.Server;

internal static class PdfBrowserLocator
{
    internal static string? Find(string? configured)
        => Select(Candidates(configured), File.Exists);

    /// <summary>
    /// Blank entries are dropped. Surrounding quotes are trimmed and environment variables
    /// expanded, and relative paths are discarded. Duplicates that differ only in case are removed,
    /// and the first path passing exists is returned, or null when none passes.
    /// </summary>
    internal static string? Select(IEnumerable<string?> candidates, Func<string, bool> exists)
        => candidates
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Environment.ExpandEnvironmentVariables(p!.Trim().Trim('"')))
            .Where(Path.IsPathFullyQualified)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(exists);

    /// <summary>
    /// For each root, the Edge path comes before the Chrome path, and the local application data
    /// folder is tried last. This Distinct is case-sensitive; Select later removes duplicates that
    /// differ only in case.
    /// </summary>
    internal static IEnumerable<string> InstallationPaths(IEnumerable<string?> roots, string? localAppData)
    {
        foreach (string root in roots.Append(localAppData).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct()!)
        {
            yield return Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            yield return Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
        }
    }

    private static IEnumerable<string?> Candidates(string? configured)
    {
        yield return configured;
        foreach (var path in InstallationPaths(new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetEnvironmentVariable("ProgramW6432"),
        }, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            yield return path;
        // The registry lookups below run only on Windows, so elsewhere only file-system candidates
        // are produced.
        if (!OperatingSystem.IsWindows()) yield break;
        // Search order is machine before user, 64-bit view before 32-bit, and Edge before Chrome.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                foreach (var executable in new[] { "msedge.exe", "chrome.exe" })
                    yield return RegisteredPath(hive, view, executable);
    }


    private static string? RegisteredPath(
        Microsoft.Win32.RegistryHive hive,
        Microsoft.Win32.RegistryView view,
        string executable)
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable);
            // The key's default value holds the path. A missing key or a non-string value gives
            // null.
            return key?.GetValue(null) as string;
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or
                  UnauthorizedAccessException or
                  IOException)
        {
            // Access or I/O errors make this candidate null, so the search moves on.
            return null;
        }
    }
}
