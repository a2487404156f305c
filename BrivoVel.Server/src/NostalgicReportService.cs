/*
 * Gates the nostalgic report operations behind demo mode, customer scope and two per-user flags
 * read from the user table, then hands data work to NostalgicReportStore and saved filters to
 * WebPreferencesStore. Report, Lookup and Remember validate their input before checking demo mode,
 * so bad input fails with 400 even in demo. Access is worked out fresh on each call and opens its
 * own system connection. NostalgicFilterMemory limits which filter values a user may save per
 * report and how large they may be, under keys that Options reads back with the same prefix.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Server.Nostalgic;

namespace BrivoVel.Server;

internal sealed class NostalgicReportService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration config,
    NostalgicReportStore store,
    WebPreferencesStore preferences)
{
    private FormMenu Menu = menu;
    private ErpIdentityService Identities = identities;
    private ErpDatabaseSettings Settings = settings;
    private IConfiguration Config = config;
    private NostalgicReportStore Store = store;
    private WebPreferencesStore Preferences = preferences;
    /// <summary>
    /// Demo mode applies when database settings are not configured or Platform:ForceDemo is true; a
    /// missing key reads as false.
    /// </summary>
    private bool Demo => !Settings.Configured || Config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Loads the menu context first because both the customer scope and the user query use its
    /// active user and company. Exactly one user row must match or access is denied, and the
    /// connection is disposed when the method returns.
    /// </summary>
    private async Task<(CustomerAccess Scope,bool Price,bool Memory)> Access(CancellationToken ct)
    {
        await Menu.YukleAsync(ct);

        var scope = await Identities.CustomersAsync(Menu.AktifKullanici, Menu.SirketNo, ct, "24-3-2");
        using var connection = Menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,FiltreFormlarindaFiltrelerimiSakla FROM dbo.Kullanicilar WHERE ID=@user", Settings.CommandTimeoutSeconds, ct, ("@user", Menu.AktifKullanici.Id));
        if(rows.Count!=1)throw new ErpAccessDeniedException();

        // Price is true only for non-admin users whose column holds a true bool, so admins are
        // never restricted. Memory is true only when its column is a true bool, so NULL or any
        // other type reads as false for both flags.
        return (scope,!Menu.AktifKullanici.Admin&&rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool p&&p,rows[0].GetValueOrDefault("FiltreFormlarindaFiltrelerimiSakla") is bool m&&m);
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        // Demo skips the database and uses an empty CustomerAccess with both flags false, so no
        // saved filters are loaded and no company list is fetched.
        var access=Demo?(Scope:new CustomerAccess(true,Array.Empty<string>(),Array.Empty<string>(),Array.Empty<short>()),Price:false,Memory:false):await Access(ct);
        var saved=new Dictionary<string,JsonElement>();
        if(access.Memory)try
        {
            var snapshot=await Preferences.Read(ct);
            // Only active catalog reports are looked up, under the same prefix Remember writes,
            // and only object values are returned, keyed by the bare report code.
            if(snapshot.Available&&snapshot.Values.ReportFilterMemory is {} memory)
                foreach(var report in NostalgicReportCatalog.All.Where(r=>r.Active))if(memory.TryGetValue("nostalgic-report:"+report.Code,out var value)&&value.ValueKind==JsonValueKind.Object)saved[report.Code]=value;
        }catch(Exception ex) when(ex is JsonException or CardRuleException or SqlException) {}
        return new
        {
            ornek=Demo,priceEditYetkisi=access.Price,filtreHafizaYetkisi=access.Memory,
            kaydedilmisFiltreler=saved,raporlar=NostalgicReportCatalog.All,
            firmaListesi=Demo?null:await Store.Options(access.Scope,ct),
            not=Demo?"Örnek ortamda gerçek rapor üretilmez.":"Raporlar salt okunurdur. Boş veya tüm çoklu seçim, ERP gibi filtre uygulanmaması anlamındadır."
        };
    }

    internal async Task<object> Report(NostaljikRaporFiltreDegerleri input,CancellationToken ct)
    {
        // Normalizing first means invalid filters get 400 even in demo, and it resets unused
        // fields before the access rule below reads RaporKodu and SatisDegerTuru.
        var f=NostalgicReportValidation.Normalize(input);
        if(Demo)throw new CardRuleException("Örnek ortamda gerçek rapor üretilmez.",409,null);
        var access=await Access(ct);
        // A price-restricted user may not request value type 3 of the material monthly report or
        // types 3 through 5 of the salesperson monthly report; every other combination passes.
        if(access.Price&&((f.RaporKodu=="MALZEME_AY_DAGILIM"&&f.SatisDegerTuru==3)||(f.RaporKodu=="PLASIYER_AY_DAGILIM"&&f.SatisDegerTuru is >=3 and<=5)))
            throw new ErpAccessDeniedException();
        return await Store.Report(f,access.Scope,access.Price,ct);
    }

    internal async Task<object> Lookup(string kind,string? search,CancellationToken ct)
    {
        // A null search is allowed and becomes an empty string, while an unknown kind or a search
        // over 100 characters gives 400.
        if(kind is not ("materials" or "customers") || search?.Length>100)throw new ArgumentException("Seçim sorgusu geçersiz.");
        return Demo?new{kayitlar=Array.Empty<object>()}:await Store.Lookup(kind,search??"",(await Access(ct)).Scope,ct);
    }

    internal async Task<object> Remember(NostalgicFilterMemoryInput input,CancellationToken ct)
    {
        var values=NostalgicFilterMemory.Normalize(input);
        // Running in demo or lacking the memory flag is reported as not applied rather than as an
        // error.
        if(Demo || !(await Access(ct)).Memory)return new { uygulandi=false };
        await Preferences.SaveReportFilter("nostalgic-report:"+input.Code,JsonSerializer.SerializeToElement(values),ct);
        return new { uygulandi=true };
    }
}

internal static class NostalgicFilterMemory
{
    /// <summary>
    /// Keys a report does not use are dropped silently, while a used key with a bad value rejects
    /// the whole request.
    /// </summary>
    internal static Dictionary<string,JsonElement> Normalize(NostalgicFilterMemoryInput input)
    {
        var def=NostalgicReportCatalog.Get(input.Code); var p=def.Flags;
        // The 50000 limit counts characters of the raw JSON text before any key filtering.
        if(input.Values.ValueKind!=JsonValueKind.Object||input.Values.GetRawText().Length>50000)
            throw new ArgumentException("Rapor filtre hafızası geçersiz.");

        // These five material and category keys are kept for every report; the rest follow the
        // report's capability flags, mirroring the flag checks in
        // NostalgicReportValidation.Normalize.
        var keys=new HashSet<string>(["malzemeKodBaslangic","malzemeKodBitis","kategoriKodu","altKategoriKodu","grupKodu"]);
        if(p.Tarih)keys.UnionWith(["tarihBaslangic","tarihBitis"]);
        if(p.Cari)keys.UnionWith(["cariKodBaslangic","cariKodBitis"]);
        if(p.Ambar)keys.Add("ambarKodlari");
        if(p.CariPlasiyer)keys.Add("cariPlasiyerIdListesi");
        if(p.BelgePlasiyer)keys.Add("belgePlasiyerIdListesi");
        if(p.BelgeTuru)keys.Add("belgeTuruListesi");
        if(p.SifirStok)keys.Add("sifirStoklariGoster");
        if(!NostaljikRaporKodlari.SatisRaporuMu(def.Code))keys.Add("aktifMalzemeler");
        if(p.CariListeTuru)keys.Add("cariListeTuru");
        if(p.SatisDegerTuru||p.PlasiyerAyDegerTuru)keys.Add("satisDegerTuru");

        var result=new Dictionary<string,JsonElement>();
        foreach(var property in input.Values.EnumerateObject().Where(x=>keys.Contains(x.Name)))
        {
            // A value passes if Ok accepts it as a scalar, or if it is an array of at most 500
            // such scalars; null, objects and nested arrays are rejected.
            if(!Ok(property.Value)&&(property.Value.ValueKind!=JsonValueKind.Array
                || property.Value.GetArrayLength()>500
                || property.Value.EnumerateArray().Any(v=>!Ok(v))))throw new ArgumentException("Rapor filtre hafızası alanı geçersiz.");
            // Clone copies the element so it stays usable after the request's JSON document is
            // disposed; a repeated property name keeps the last value.
            result[property.Name]=property.Value.Clone();
        }

        return result;
    }

    /// <summary>
    /// String length is counted in UTF-16 code units with a cap of 100, while numbers are accepted
    /// at any size.
    /// </summary>
    internal static bool Ok(JsonElement v)=>v.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number
        || v.ValueKind==JsonValueKind.String&&v.GetString()!.Length<=100;
}
