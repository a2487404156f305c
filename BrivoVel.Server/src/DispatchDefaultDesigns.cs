/*
 * Resolves and reads the two e-dispatch design files: an XSLT template and a .repx print layout.
 * Files in the legacy directory are preferred; otherwise copies packaged under
 * Configuration/Templates in the application directory are used. XsltPath keeps the template name
 * inside the legacy directory and falls back to the packaged copy only for the default name.
 * MatbuPath falls back whenever its fixed file is missing. Xslt and Matbu read whichever file was
 * resolved.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DispatchDefaultDesigns
{
    internal static string XsltPath(string legacyDirectory, string template, string? applicationDirectory = null)
    {
        // An empty template name means the default design.
        var name = string.IsNullOrEmpty(template) ? "generaldespatc.xslt" : template;
        var root = Path.GetFullPath(legacyDirectory);
        var path = Path.GetFullPath(Path.Combine(root, name));
        // The trailing separator rejects names that resolve outside the root, such as "..\x.xslt".
        // It also rejects a sibling folder sharing the root's prefix, for example root "C:\Legacy"
        // against "C:\Legacy2\a.xslt".
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("E-irsaliye XSLT şablon yolu geçersiz.");
        if (File.Exists(path)) return path;
        // Only the default name has a packaged fallback; a missing custom template is an error.
        if (name.Equals("generaldespatc.xslt", StringComparison.OrdinalIgnoreCase))
            return Packaged("dispatch-default.xslt", applicationDirectory);
        throw new CardRuleException("Tanımlı e-irsaliye XSLT şablonu bulunamadı: " + name);
    }

    internal static string MatbuPath(string legacyDirectory, string? applicationDirectory = null)
    {
        var path = Path.Combine(legacyDirectory, "Dizayn", "Eirsaliye.repx");
        return File.Exists(path) ? path : Packaged("dispatch-default.repx", applicationDirectory);
    }

    internal static Task<string> Xslt(string legacyDirectory, string template, CancellationToken ct, string? applicationDirectory = null) =>
        File.ReadAllTextAsync(XsltPath(legacyDirectory, template, applicationDirectory), System.Text.Encoding.UTF8, ct);

    internal static Task<byte[]> Matbu(string legacyDirectory, CancellationToken ct, string? applicationDirectory = null) =>
        File.ReadAllBytesAsync(MatbuPath(legacyDirectory, applicationDirectory), ct);

    private static string Packaged(string name, string? applicationDirectory)
    {
        // Without an explicit directory, the running application's base directory is searched.
        var path = Path.Combine(applicationDirectory ?? AppContext.BaseDirectory, "Configuration", "Templates", name);
        if (!File.Exists(path)) throw new CardRuleException("Paketlenmiş e-irsaliye varsayılan tasarımı bulunamadı.");
        return path;
    }
}
