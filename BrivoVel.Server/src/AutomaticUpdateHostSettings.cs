/*
 * Immutable updater host settings; the window and drain time default to 60 minutes and 600
 * seconds.
 */
namespace BrivoVel.Server;

internal sealed record AutomaticUpdateHostSettings(
    string SiteRoot, string StateRoot, string ApplicationPool, string HealthUrl,
    string SqlBackupDirectory, string InstalledVersion, int MinimumWindowMinutes = 60,
    int DrainTimeoutSeconds = 600, string? SiteName = null,
    string[]? PreservePaths = null, string? PublisherKeySha256 = null);
