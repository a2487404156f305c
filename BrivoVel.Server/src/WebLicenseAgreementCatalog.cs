/*
 * Loads the agreement texts once, at construction, and Read hands out that same read-only list. An
 * embedded JSON manifest lists each file's type, version and SHA-256, and each text's hash from
 * LicenseAgreementRules.Hash must match its manifest value. A missing resource, a hash mismatch or
 * a wrong set of types throws InvalidOperationException, so no catalog is built.
 */
using System.Linq;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class WebLicenseAgreementCatalog
{
    private readonly System.Collections.Generic.IReadOnlyList<LicenseAgreementDocument> documents;

    public WebLicenseAgreementCatalog()
    {
        const string source = "Quantum.LicenseAgreements.sources.json";
        var assembly = typeof(WebLicenseAgreementCatalog).Assembly;
        using var sourceStream = assembly.GetManifestResourceStream(source)
            ?? throw new System.InvalidOperationException("Sözleşme kaynak bilgisi bulunamadı.");
        using var json = System.Text.Json.JsonDocument.Parse(sourceStream);
        var list = new System.Collections.Generic.List<LicenseAgreementDocument>();
        foreach (var item in json.RootElement.EnumerateArray())
        {
            using var fileStream = assembly.GetManifestResourceStream(
                "Quantum.LicenseAgreements." + item.GetProperty("file").GetString())
                ?? throw new System.InvalidOperationException("ERP sözleşme metni bulunamadı.");
            // The true flag lets a byte-order mark choose the encoding and keeps the mark out of
            // the text, so the hash covers only the content.
            using var reader = new System.IO.StreamReader(fileStream, System.Text.Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            var hash = LicenseAgreementRules.Hash(text);
            if (hash != item.GetProperty("sha256").GetString())
                throw new System.InvalidOperationException("ERP sözleşme kaynak hash'i uyuşmuyor.");
            list.Add(new LicenseAgreementDocument(
                item.GetProperty("type").GetString()!, item.GetProperty("version").GetString()!, hash, text));
        }
        // Exactly three entries, each type once: Lisans, Lisans, KVKK fails because Gizlilik
        // counts zero.
        if (list.Count != 3 || !(new[] { "Lisans", "Gizlilik", "KVKK" })
            .All(t => list.Count(d => d.Type == t) == 1))
            throw new System.InvalidOperationException("Üç ERP sözleşmesi gereklidir.");
        documents = list.AsReadOnly();
    }

    internal System.Collections.Generic.IReadOnlyList<LicenseAgreementDocument> Read() => documents;
}
