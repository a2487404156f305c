/*
 * Defines the three license packages and the optional modules each package may add, and turns a
 * package choice plus chosen extra modules into a flat list of module names. Package levels are
 * cumulative: each level includes every base module of the levels below it. Resolve is the entry
 * point. It validates a WebPlatformLisansAyarlari, checks each extra module id against Options,
 * then merges BaseModules with the extras' display names and with derived names. The result has no
 * duplicates when names are compared case-insensitively.
 */
namespace BrivoVel.Contracts;

public sealed class WebLicenseModuleOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int MinimumPackage { get; set; }
}

public static class WebLicensePackageCatalog
{
    /// <summary>
    /// Holds three entries, matching the 0 to 2 package range that BaseModules and Resolve accept.
    /// </summary>
    public static readonly string[] Packages =
        ["Lite Paket (Giriş Paketi)", "Standart Sürüm", "Professional Sürüm"];

    /// <summary>
    /// Builds a new array on every call, so a caller that edits the result does not change what
    /// other callers get. MinimumPackage is the lowest package index that may add the module; when
    /// it is not set it defaults to 0. The list has 33 entries, which is the same number Resolve
    /// uses as its upper limit for extra modules.
    /// </summary>
    public static WebLicenseModuleOption[] Options() =>
    [
        new() { Id = "checkEditModulEfatura", Name = "E-Fatura" },
        new() { Id = "checkEditModulEarsivFatura", Name = "E-Arşiv" },
        new() { Id = "checkEditModulEdefter", Name = "E-Defter", MinimumPackage = 1 },
        new() { Id = "checkEditModulEmustahsil", Name = "E-Müstahsil", MinimumPackage = 1 },
        new() { Id = "checkEditModulEIrsaliye", Name = "E-İrsaliye", MinimumPackage = 1 },
        new() { Id = "checkEditModulGenelMuhasebe", Name = "Genel Muhasebe", MinimumPackage = 1 },
        new() { Id = "checkEditModulDuranVarlik", Name = "Demirbaş", MinimumPackage = 1 },
        new() { Id = "checkEditEBanka", Name = "E-Banka", MinimumPackage = 1 },
        new() { Id = "checkEditPerakendeRestaurant", Name = "Restoran", MinimumPackage = 1 },
        new() { Id = "checkEditKantar", Name = "Kantar", MinimumPackage = 1 },
        new() { Id = "checkEditPerakende", Name = "Perakende", MinimumPackage = 1 },
        new() { Id = "checkEditebeyanname", Name = "E-Beyanname", MinimumPackage = 1 },
        new() { Id = "checkEditEnflasyonMuh", Name = "Enflasyon Muhasebesi", MinimumPackage = 1 },
        new() { Id = "checkEditSektorel", Name = "Sektörel", MinimumPackage = 1 },
        new() { Id = "checkEditModulZiraatOdasi", Name = "Ziraat", MinimumPackage = 1 },
        new() { Id = "checkEditDisTicaret", Name = "Dış Ticaret", MinimumPackage = 1 },
        new() { Id = "checkEditModulCiftlik", Name = "Çiftlik Yönetimi", MinimumPackage = 1 },
        new() { Id = "checkEditServisBakim", Name = "Servis-Bakım", MinimumPackage = 1 },
        new() { Id = "checkEditb2b", Name = "B2b", MinimumPackage = 1 },
        new() { Id = "checkEditPersonel", Name = "Personel", MinimumPackage = 1 },
        new() { Id = "checkEditDepo", Name = "Depo Yönetimi", MinimumPackage = 1 },
        new() { Id = "checkEditMobilSaha", Name = "Mobil Saha Satış Yönetimi", MinimumPackage = 1 },
        new() { Id = "checkEditCrm", Name = "Crm", MinimumPackage = 1 },
        new() { Id = "checkEditKooperatif", Name = "Kooperatif", MinimumPackage = 1 },
        new() { Id = "checkEditEticaret", Name = "E-Ticaret", MinimumPackage = 1 },
        new() { Id = "checkEditLojistik", Name = "Lojistik", MinimumPackage = 1 },
        new() { Id = "checkEditBayiYonetimi", Name = "Bayi Yönetimi", MinimumPackage = 1 },
        new() { Id = "checkEditIsAkis", Name = "İş Akış", MinimumPackage = 2 },
        new() { Id = "checkEditKaliteKontrol", Name = "Kalite Kontrol", MinimumPackage = 2 },
        new() { Id = "checkEditMrp", Name = "Mrp-Üretim", MinimumPackage = 2 },
        new() { Id = "checkEditButce", Name = "Bütçe", MinimumPackage = 2 },
        new() { Id = "checkEditModulPersonelSf", Name = "Personel -SF (Performans Analizi)", MinimumPackage = 2 },
        new() { Id = "checkEditMrp2", Name = "Mrp (Üretim Gelişmiş)", MinimumPackage = 2 }
    ];

    /// <summary>
    /// Returns the union of tiers 0 through package. For example, package 1 returns the 12 tier-0
    /// names followed by the 12 tier-1 names.
    /// </summary>
    public static string[] BaseModules(int package)
    {
        // Checking the range first stops Take from quietly returning fewer tiers or an empty list
        // for an out-of-range value.
        if (package < 0 || package > 2) throw new ArgumentException("Geçersiz paket.");
        // "Veri Aktarım" and "Veri Aktarımı", like "Rapor" and "Raporlar", are different strings,
        // so Distinct keeps both of each pair.
        return new[] {
            new[]{"Malzeme(Stok)","Hizmet(Gider-Gelir)","İrsaliye","Fatura","Cari","Kasa","Banka","Çek-Senet","Sistem İşletmeni","Veri Aktarım","Veri Aktarımı","Finans"},
            new[]{"Satış","Sipariş","Teklif","Entegrasyon","Rapor","Raporlar","Satınalma","Kredi Kartı","Kredi","E-Mutabakat","Araçlar","Proje"},
            new[]{"Talep","Teminat","Diğer Varlıklar","İş Planlama Süreci","Döküman Yönetim","Excel","Email","Risk Yönetim","İş Akış","Yapay Zeka"}
        }.Take(package + 1).SelectMany(x => x).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Throws ArgumentException for any invalid input and never returns a partial list.
    /// </summary>
    public static string[] Resolve(WebPlatformLisansAyarlari? settings)
    {
        // EkModuller must not be null. A settings object that was never changed passes these
        // checks, because its user counts default to 1 and EkModuller defaults to an empty array.
        if (settings == null || settings.Paket is < 0 or > 2 ||
            settings.KullaniciSayisi is < 1 or > 250 || settings.MobilKullaniciSayisi is < 1 or > 250 ||
            settings.Revizyon < 0 || settings.EkModuller == null || settings.EkModuller.Length > 33)
            throw new ArgumentException("Paket veya kullanıcı sayısı geçersiz.");
        var options = Options();
        // Rejects ids that appear twice under an exact-case comparison, ids that are not in
        // Options, and ids above the package. For example, Paket 0 with "checkEditMrp" (minimum 2)
        // throws.
        if (settings.EkModuller.Distinct(StringComparer.Ordinal).Count() != settings.EkModuller.Length ||
            settings.EkModuller.Any(id => !options.Any(o => o.Id == id && o.MinimumPackage <= settings.Paket)))
            throw new ArgumentException("Modül pakete uygun değil.");
        // Single cannot fail at this point, because the check above guarantees that each id exists
        // and the ids in Options are unique.
        var modules = BaseModules(settings.Paket).Concat(settings.EkModuller.Select(id => options.Single(o => o.Id == id).Name)).ToList();
        // For example, Paket 0 with only "checkEditModulEfatura" returns the 12 tier-0 names,
        // "E-Fatura" and "E-Dönüşüm".
        if (settings.EkModuller.Any(id => new[]{"checkEditModulEfatura","checkEditModulEarsivFatura","checkEditModulEIrsaliye"}.Contains(id))) modules.Add("E-Dönüşüm");
        if (settings.EkModuller.Any(id => id is "checkEditMrp" or "checkEditMrp2")) { modules.Add("Mrp"); modules.Add("Üretim"); }
        // Removes overlaps between base modules and extras. For example, Paket 2 with
        // "checkEditIsAkis" adds "İş Akış", but that name is already in tier 2, so it appears only
        // once.
        return modules.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
