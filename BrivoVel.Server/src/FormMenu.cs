/*
 * Holds the current ERP user and selected company, resolved lazily from the authenticated
 * principal and the session. KullaniciYukleAsync loads the user from the "erpUserId" claim once
 * per instance. YukleAsync then reads "CompanyId" from the session, checks it against the
 * companies that user may use, and resolves that company's connection string. SirketSecAsync and
 * GirisHazirlaAsync write a new company into the session and drop the cached company state, so the
 * next YukleAsync reloads it. OturumuTemizle drops all of it, and SirketBaglantisiOlustur needs a
 * completed YukleAsync first.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class FormMenu(IHttpContextAccessor accessor, ErpIdentityService identities, SqlCompanyCatalog catalog, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Any member that reads Context throws access denied when no HttpContext is available.
    /// </summary>
    private HttpContext Context => accessor.HttpContext ?? throw new ErpAccessDeniedException();
    internal ErpIdentity? AktifKullanici { get; private set; }
    internal CompanyChoice? AktifSirket { get; private set; }
    internal string? SirketNo => AktifSirket?.Code;
    internal string? BolumNo => AktifKullanici?.DefaultDepartmentCode;
    internal int? AktifDonem => AktifSirket?.Year;
    internal string Dil => Context.Session.GetString("Language") ?? "tr";
    internal bool YerelYonetici => Context.User.IsInRole("LocalDevelopmentAdmin");
    private bool userLoaded;
    private bool companyLoaded;
    private string? companyConnection;
    private CustomerAccess? customerAccess;

    private async Task KullaniciYukleAsync(CancellationToken ct)
    {
        // Authentication is checked before the cached flag, so an unauthenticated principal is
        // rejected even when a user was already loaded.
        if (Context.User.Identity?.IsAuthenticated != true) throw new ErpAccessDeniedException();
        if (userLoaded) return;
        // A missing or non-numeric claim is treated as access denied, not as a missing selection.
        if (!int.TryParse(Context.User.FindFirst("erpUserId")?.Value, out var userId)) throw new ErpAccessDeniedException();
        AktifKullanici = await identities.FindAsync(userId, ct) ?? throw new ErpAccessDeniedException();
        userLoaded = true;
    }

    internal async Task<IReadOnlyList<CompanyChoice>> YetkiliSirketlerAsync(CancellationToken ct)
    {
        await KullaniciYukleAsync(ct);
        var all = await catalog.ListAsync(ct);
        var allowed = new List<CompanyChoice>();
        foreach (var company in all)
        {
            // Admins receive every catalog company without a per-company check; others need one
            // CanUseCompanyAsync call per company.
            if (AktifKullanici!.Admin || await identities.CanUseCompanyAsync(AktifKullanici, company.Code, ct))
                allowed.Add(company);
        }
        // The default match ignores case and requires a non-blank default code; for example,
        // default "a01" matches code "A01", while a blank default marks nothing.
        var preferred = allowed.FirstOrDefault(c => !string.IsNullOrWhiteSpace(AktifKullanici!.DefaultCompanyCode) && string.Equals(c.Code, AktifKullanici.DefaultCompanyCode, StringComparison.OrdinalIgnoreCase));
        // Each company is copied with IsDefault set only when its Id equals the preferred one's
        // Id, so at most that Id is flagged.
        return allowed.Select(c => c with { IsDefault = c.Id == preferred?.Id }).ToArray();
    }

    internal async Task YukleAsync(CancellationToken ct)
    {
        await KullaniciYukleAsync(ct);
        if (companyLoaded) return;
        // A missing or non-numeric session value asks for a company selection instead of denying
        // access.
        if (!int.TryParse(Context.Session.GetString("CompanyId"), out var companyId)) throw new CompanySelectionRequiredException();
        var allowedCompanies = await YetkiliSirketlerAsync(ct);
        // A session company the user may no longer use is denied, and SingleOrDefault throws if
        // two allowed entries share the Id.
        AktifSirket = allowedCompanies.SingleOrDefault(c => c.Id == companyId) ?? throw new ErpAccessDeniedException();
        (companyConnection, _) = await catalog.ResolveAsync(companyId, ct);
        companyLoaded = true;
    }

    internal async Task<CompanyChoice> SirketSecAsync(int id, CancellationToken ct)
    {
        await KullaniciYukleAsync(ct);
        var allowedCompanies = await YetkiliSirketlerAsync(ct);
        var selected = allowedCompanies.SingleOrDefault(c => c.Id == id) ?? throw new ErpAccessDeniedException();
        // Verification runs before the session write, so a failing connection leaves the previous
        // selection in place.
        await catalog.VerifyCompanyConnectionAsync(id, ct);
        Context.Session.SetString("CompanyId", id.ToString());
        // Only company state is reset here; the loaded user stays cached for the rest of this
        // instance.
        AktifSirket = null;
        companyLoaded = false;
        companyConnection = null;
        customerAccess = null;
        return selected;
    }

    internal async Task<CompanyChoice> GirisHazirlaAsync(ErpIdentity user, int companyId, string language, CancellationToken ct)
    {
        // Only "tr" is accepted, matching the fallback used by Dil.
        if (language is not "tr")
            throw new ArgumentException("Dil desteklenmiyor.");
        var selected = (await catalog.ListAsync(ct)).SingleOrDefault(c => c.Id == companyId);
        // Unlike YetkiliSirketlerAsync there is no Admin bypass, and the user comes from the
        // argument rather than the claims.
        if (selected is null || !await identities.CanUseCompanyAsync(user, selected.Code, ct))
            throw new ErpAccessDeniedException();
        await catalog.VerifyCompanyConnectionAsync(companyId, ct);
        // Clearing first drops every earlier session key before the new company and language are
        // stored.
        Context.Session.Clear();
        Context.Session.SetString("CompanyId", companyId.ToString());
        Context.Session.SetString("Language", language);
        AktifKullanici = null;
        AktifSirket = null;
        userLoaded = false;
        companyLoaded = false;
        companyConnection = null;
        customerAccess = null;
        return selected;
    }

    internal async Task<CustomerAccess> CariYetkileriniYukleAsync(CancellationToken ct)
    {
        await YukleAsync(ct);
        // The result is cached on this instance, so repeated calls query identities once.
        return customerAccess ??= await identities.CustomersAsync(AktifKullanici!, SirketNo, ct, "4-1-1");
    }

    internal async Task<bool> FiiliGercekBelgeYapisiAsync(CancellationToken ct)
    {
        await YukleAsync(ct);
        using var connection = SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var command = new SqlCommand("SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun FROM dbo.Sirketler WHERE ID=@id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", AktifSirket!.Id);
        var value = await command.ExecuteScalarAsync(ct);
        // A null or DBNull column value yields false.
        return value is not null and not DBNull && Convert.ToBoolean(value);
    }

    /// <summary>
    /// These lists stay empty until CariYetkileriniYukleAsync has filled customerAccess.
    /// </summary>
    internal IReadOnlyList<string> KullaniciYetkiKodlari => customerAccess?.Codes ?? [];
    internal IReadOnlyList<string> KullaniciYetkiliSirketBolumleri => customerAccess?.Departments ?? [];
    internal IReadOnlyList<short> KapaliCariTurleri => customerAccess?.HiddenTypes ?? [];
    internal SqlConnection SistemBaglantisiOlustur() => new(settings.SystemConnectionString);

    internal SqlConnection SirketBaglantisiOlustur()
    {
        // Fails after SirketSecAsync or GirisHazirlaAsync until YukleAsync runs again.
        if (!companyLoaded || companyConnection is null) throw new CompanySelectionRequiredException();
        return new SqlConnection(companyConnection);
    }

    internal void OturumuTemizle()
    {
        Context.Session.Clear();
        AktifKullanici = null;
        AktifSirket = null;
        userLoaded = false;
        companyLoaded = false;
        companyConnection = null;
        customerAccess = null;
    }

    public override string ToString() => "FormMenu (request scoped; credentials hidden)";
}
internal sealed record FourIntegrationContext(string Company,int CompanyId,int UserId,string UserName,CustomerAccess Access,bool CanHidden=false)
{
    /// <summary>
    /// Converting to BankContext drops CanHidden, and converting back sets it to false.
    /// </summary>
    public static implicit operator BankContext(FourIntegrationContext c)=>new(c.Company,c.CompanyId,c.UserId,c.UserName,c.Access);
    public static implicit operator FourIntegrationContext(BankContext c)=>new(c.Company,c.CompanyId,c.UserId,c.UserName,c.Access);
}
internal sealed record ExportDocumentUpload(string Name,string Type,string Description,byte[] Bytes);
internal sealed record ExportDocumentFile(string Name,byte[] Bytes);
