/*
 * Turns sitemap XML into at most eight home-rail entries for monthly ERP version-change pages. The
 * XML is read with DTDs blocked and a size cap. Each URL must be https on the documentation host
 * and have a two-segment path, with the second segment shaped as month slug, dash, four-digit
 * year. Entries are sorted newest first, then titled with the display month name and year.
 */
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Server;

// Immutable provenance for each value accepted from the public sitemap. Every
// URL is accepted only at the literal documentation origin, and entries whose
// shape does not match are skipped rather than guessed.
internal sealed record HomeRailUpdate(string Title, string Category, string Url);

internal static class HomeRailUpdates
{
    internal static HomeRailUpdate[] Parse(string content)
    {
        using var stream = new StringReader(content);
        // Prohibiting DTDs and clearing the resolver stops entity expansion and external fetches,
        // and documents over two million characters fail to load instead of being parsed.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2_000_000
        };
        using var reader = XmlReader.Create(stream, settings);
        var document = XDocument.Load(reader);
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        string[] months = ["ocak", "subat", "mart", "nisan", "mayis", "haziran",
            "temmuz", "agustos", "eylul", "ekim", "kasim", "aralik"];
        string[] names = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
            "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
        return document.Descendants(ns + "url")
            .Select(x => x.Element(ns + "loc")?.Value)
            .Where(x => Uri.TryCreate(x, UriKind.Absolute, out var uri)
                        && uri.Scheme == "https" && uri.Host == "docs.vendor.example")
            .Select(x => new Uri(x!))
            .Select(uri => new { uri, parts = uri.AbsolutePath.Trim('/').Split('/') })
            .Where(x => x.parts.Length == 2
                        && x.parts[0].StartsWith("versiyon-degisim", StringComparison.Ordinal)
                        && x.parts[1].Length > 5)
            .Select(x => new
            {
                x.uri,
                month = Array.IndexOf(months, x.parts[1][..^5]),
                year = int.TryParse(x.parts[1][^4..], out var y) ? y : 0
            })
            .Where(x => x.month >= 0 && x.year >= 2000)
            .OrderByDescending(x => x.year).ThenByDescending(x => x.month)
            .Take(8)
            .Select(x => new HomeRailUpdate(
                $"{names[x.month]} {x.year}", "ERP sürüm yenilikleri", x.uri.AbsoluteUri))
            .ToArray();
    }
}
