/*
 * Backs the analysis endpoints with authorization, demo handling and cached report snapshots. In
 * demo mode, which applies when no database is configured or when it is forced, options and lookup
 * return empty data, while prepare and output refuse. Otherwise Access checks the user's scope and
 * rights before each store read. Prepare stores the read pages under a random token for 20
 * minutes, keyed by user and company. Output must then use that token with an unchanged access
 * scope.
 */
namespace BrivoVel.Server;

using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Application.ProductAnalysis;

/// <summary>Owns reader-native target authorization, immutable snapshots, and deterministic ordering.</summary>
internal sealed class MaterialProductAnalysisService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config,
    MaterialProductAnalysisStore store, MaterialProductAnalysisRenderer renderer, IMemoryCache cache)
{
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Loads the menu context, then fetches customer scope and read permission. It then requires
    /// exactly one user row; unless the user is an admin, that row's price and amount fields flag
    /// must not be true. Any failure here throws before data is read.
    /// </summary>
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "1-3-17");
        // A scope of 501 codes or departments is rejected with 409 before the permission checks
        // run.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new CardRuleException("Ürün analizi yetki kapsamı sınırını aşıyor.", 409);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "1-1-1")) throw new ErpAccessDeniedException();
        using (var connection = menu.SistemBaglantisiOlustur())
        {
            await connection.OpenAsync(ct);
            var rows = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
            if (rows.Count != 1 || (!menu.AktifKullanici.Admin && rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool s && s))
                throw new ErpAccessDeniedException();
        }
        return access;
    }

    //Key never leaves the owning user/company context; payload also binds the concrete authorization intersection.
    private static string Scope(CustomerAccess a) => JsonSerializer.Serialize(a);
    /// <summary>
    /// The cache key combines user id, active company id and company number, so a token only works
    /// in the same context.
    /// </summary>
    private string Key => $"material-product-analysis:{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";

    internal async Task<object> Options(CancellationToken ct)
    {
        //An unconfigured database is a local demonstration; configured databases still require identity and data read permission.
        if (!Demo) await Access(ct);
        var options = Demo ? new { Types = Array.Empty<object>(), Manufacturers = Array.Empty<object>(), Groups = Array.Empty<object>() } : await store.Options(ct);
        return new { Demo = Demo, Options = options };
    }
    /// <summary>
    /// Demo mode returns an empty result without running Access.
    /// </summary>
    internal async Task<object> Lookup(string search, CancellationToken ct) =>
        Demo ? new { Rows = Array.Empty<object>(), Total = 0, Truncated = false } : await store.Lookup(search, await Access(ct), ct);

    internal async Task<object> Prepare(MaterialProductAnalysisFilter f, CancellationToken ct)
    {
        // Validation runs before the demo check, so an invalid filter reports its own error even
        // in demo mode.
        f.Validate();
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek ürün analiz raporu hazırlanamaz.", 409);
        var access = await Access(ct);
        //The complete ordered snapshot keeps PDF and XLSX identical.
        var pages = await store.Read(f, access, ct);
        // "N" formatting gives 32 hex characters, which is the length Output requires.
        var token = Guid.NewGuid().ToString("N");
        cache.Set($"{Key}:{token}", new MaterialProductAnalysisSnapshot(pages, Scope(access)), TimeSpan.FromMinutes(20));
        // Count is the number of pages, and the preview repeats a few identifying and quantity
        // fields per page.
        return new { Token = token, Count = pages.Count, Preview = pages.Select(p => new { p.MalzemeId, p.Kodu, p.Adi, p.ToplamStok, p.IrsaliyeMiktari }), GeneratedAt = DateTimeOffset.UtcNow };
    }

    //The cached snapshot is rendered directly so current result authorization cannot change after preview.
    internal async Task<byte[]> Output(MaterialProductAnalysisOutput input, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek ürün analiz raporu hazırlanamaz.", 409);
        var access = await Access(ct);
        // A null or wrong-length token, a missing or expired entry, or a changed scope all produce
        // the same 409 message.
        if (input.Token?.Length != 32 || !cache.TryGetValue($"{Key}:{input.Token}", out MaterialProductAnalysisSnapshot? sales)
            || sales is null || sales.Scope != Scope(access))
            throw new CardRuleException("Raporun süresi doldu veya yetki kapsamı değişti. Raporla ile yeniden hazırlayın.", 409);
        // The cached pages are rendered as they were; the store is not read again.
        return await renderer.Render(sales.Pages, input.Format, ct);
    }
}

/// <summary>
/// Holds the prepared pages together with the serialized access scope they were read under.
/// </summary>
internal sealed record MaterialProductAnalysisSnapshot(List<MalzemeDetayliUrunAnalizSayfa> Pages, string Scope);
/// <summary>
/// Format is checked by the renderer, which accepts only pdf or xlsx.
/// </summary>
internal sealed record MaterialProductAnalysisOutput(string Token, string Format);
