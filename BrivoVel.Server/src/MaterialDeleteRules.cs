/*
 * Loads the material-delete dependency manifest from a JSON file under the content root and
 * returns it only when its version, owned tables and blocker columns exactly match the fixed
 * lists. Any read, parse or mismatch failure becomes a 409 CardRuleException.
 */
using Microsoft.AspNetCore.Hosting;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record MaterialDeleteManifest(int Version, MaterialDeleteSource[] Sources, string[] Owned, MaterialDeleteDependency[] Blockers);
internal sealed class MaterialDeleteRules(IWebHostEnvironment environment)
{
    internal MaterialDeleteManifest Current()
    {
        try
        {
            var path = Path.Combine(environment.ContentRootPath, "Configuration", "material-delete-rules.json");
            // A JSON null document throws here.
            var manifest = System.Text.Json.JsonSerializer.Deserialize<MaterialDeleteManifest>(File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException();
            var owned = new[] { "MalzemeResimleri", "MalzemeBarkodlari", "MalzemeOzellik", "Fiyatlar", "MalzemeDokumanBelge" };
            var expected = new[] { "BelgeDetaylari.MalzemeId", "UretimReceteleri.MalzemeId", "UrunAgaclari.AnaMalzemeId", "UrunAgaciDetaylari.MalzemeId" };
            // SequenceEqual checks order as well as content, so a reordered list is rejected. A
            // missing Owned or Blockers array raises NullReferenceException.
            if (manifest.Version != 1 || !manifest.Owned.SequenceEqual(owned) || !manifest.Blockers.Select(d => $"{d.Table}.{d.Column}").SequenceEqual(expected))
                throw new InvalidOperationException();
            return manifest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
        {
            // Only the listed exception types are mapped to this 409 error. Any other exception
            // propagates unchanged.
            throw new CardRuleException("Malzeme silme bağımlılık yapılandırması okunamadı veya geçersiz.", 409);
        }
    }
}
