/*
 * Reports whether the legacy program's advanced recipe mode is enabled. It reads one encrypted
 * entry from settings.cfg next to the configured executable, or a built-in path, and returns true
 * only when the decrypted value is exactly "True".
 */
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

internal static class ProductionRecipePreferences
{
    internal static async Task<bool> LegacyAdvanced(IConfiguration configuration, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(configuration["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe"));
        var cfg = Path.Combine(directory!, "settings.cfg");
        // A missing settings file or an empty entry means the mode is off, and no decryption is
        // attempted.
        if (!File.Exists(cfg))
            return false;
        var settings = await ErpLegacySettings.Read(cfg, ["Uretim/GelismisReceteModu"], ct);
        var encrypted = settings.Get("Uretim", "GelismisReceteModu");
        if (encrypted == "")
            return false;
        // The library path comes from configuration, or otherwise from the file next to the
        // executable.
        var decrypted = ErpLegacySettings.Crypt(configuration["Erp:LegacyLibraryPath"] ?? Path.Combine(directory!, "Kutuphanem.dll"), encrypted, false, "üretim reçetesi modu");
        return decrypted == "True";
    }
}
