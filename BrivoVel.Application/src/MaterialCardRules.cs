/*
 * Validates material-card edit packets before they are saved. Validate rejects a bad id or version
 * and then runs ValidateChanges, which checks each changed key and value. ValidateServiceFields is
 * a separate step for expense fields, and it needs the card type and caller-supplied choice lists.
 * Fingerprint hashes the packet with SHA-256 over JSON sorted by ordinal key, which yields 64 hex
 * characters. InScope lets unrestricted users through; for everyone else, an empty code or
 * department counts as in scope. Every failure throws CardRuleException with status 400.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Application;

/// Desteklenen düzenleme alanlarını ve değiştirilmiş alan sınırını korur.
public static class MaterialCardRules
{
    /// Düzeltilmiş paketi sabit bir sırada fingerprint olarak hazırlar.
    public static string Fingerprint(IReadOnlyDictionary<string, string> values) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values.OrderBy(p => p.Key, StringComparer.Ordinal)))));

    /// Stok ve muhasebe düzenlemesine açık malzeme alanları.
    public static readonly IReadOnlySet<string> Editable = new HashSet<string>(["Kodu", "Adi", "Adi2", "Adi3", "Aciklama1", "Aciklama2", "Marka", "Aktif", "Kategorikodu", "AltKategorikodu", "GrupKodu", "Tipi1", "Tipi2", "Tipi3", "Tipi4", "Tipi5", "EkAlan1", "EkAlan2", "EkAlan3", "EkAlan4", "EkAlan5", "GiderTuru", "GiderKategorisi"], StringComparer.Ordinal)
        .Union(["TasinmazTipi", "HksUrunCinsId", "HksUrunMiktarBrm1Id", "OzellikOpsiyonSetId", "PazarYeriKargoFirmasiTrendyol", "PazarYeriKategoriIdTrendyol", "PazarYeriMarkaiIdTrendyol", "PazarYeriHepsiBuradaSku", "PazarYeriKargoFirmasiHepsiburada", "PazarYeriKargoFirmasiCicekSepeti"])
        .Union(Enumerable.Range(1, 5).Select(i => "FiyatS" + i + "Dahil"))
        .Union(["MuhasebeHesapAlimIade", "MuhasebeHesapAlis", "MuhasebeHesapAlisTevkifatli", "MuhasebeHesapAlisKdv", "MuhasebeHesapFire", "MuhasebeHesapSarf", "MuhasebeHesapSatis", "MuhasebeHesapSatisKdv", "MuhasebeHesapSatisIade", "MuhasebeHesapUretimdenGiris", "MuhasebeHesapSatisYurtDisi", "MuhasebeHesapSatisIhracKayitli", "MuhasebeSayimEksikHesabi", "MuhasebeSayimFazlasiHesabi", "MuhasebeHesapAlimIadeKdv", "MuhasebeHesapSatisIadeKdv", "MuhasebeKKEGHesabi", "MuhasebeKKEGHesabiKdv", "DepoKonumBlok", "DepoKonumBolum", "DepoKonumRaf", "DepoKonumKat"])
        .Union(MaterialCardEditing.Fields.Keys)
        .Union(["Turu", "MalzemeSinifId", "DepozitoBaglantiId", "BolumKodu", "YetkiKodu", "OdemeKodu", "UretimYeriUlke", "ProjeId", "BayiClientId", "GtipKodu", "EkVergiKodu", "TevkifatKodu", "FiyatDovizliMaliyet1DovizTuru"])
        .ToHashSet(StringComparer.Ordinal);

    /// Eksiksiz ve belirlenmiş sınırlar içindeki düzenleme paketini doğrular.
    public static void Validate(int id, string version, IReadOnlyDictionary<string, string> changes)
    {
        // A null version also fails, because null is not equal to 64. A 64-character version is
        // the same length as a Fingerprint result.
        if (id <= 0 || version?.Length != 64) throw new CardRuleException("Düzenlenecek malzeme ve sürüm bilgisi geçersiz.", 400);
        ValidateChanges(changes);
    }

    /// Değiştirilen malzeme alanlarını doğrular.
    public static void ValidateChanges(IReadOnlyDictionary<string, string> changes)
    {
        // Dictionary keys are unique and each must be in Editable, so a valid packet holds at most
        // Editable.Count entries.
        if (changes is null || changes.Count == 0 || changes.Count > Editable.Count) throw new CardRuleException("Değiştirilen malzeme alanları geçersiz.", 400);
        foreach (var p in changes)
        {
            // The lookup is ordinal and case-sensitive, so "kodu" is rejected even though "Kodu"
            // is allowed.
            if (!Editable.Contains(p.Key)) throw new CardRuleException("Bu alanın kayıt akışı henüz aktarılmadı: " + p.Key, 400);
            // A null value passes this length check. Only Aktif, Kodu and Adi reject null below.
            if (p.Value?.Length > 4000) throw new CardRuleException(p.Key + " çok uzun.", 400);
            // Only the exact lowercase strings are accepted. "True", "1" and null are all
            // rejected.
            if (p.Key == "Aktif" && p.Value is not ("true" or "false")) throw new CardRuleException("Aktiflik değeri geçersiz.", 400);
            // Whitespace-only values count as empty for the two identifying fields.
            if ((p.Key == "Kodu" || p.Key == "Adi") && string.IsNullOrWhiteSpace(p.Value)) throw new CardRuleException(p.Key == "Kodu" ? "Malzeme kodu boş olamaz." : "Malzeme adı boş olamaz.", 400);
        }
    }

    /// İlgili hizmet bilgilerinin ERP listeleriyle bilinmeyen değer göndermesini önler.
    public static void ValidateServiceFields(int type, IReadOnlyDictionary<string, string> changes, IReadOnlyDictionary<string, IReadOnlySet<string>> choices)
    {
        // Only these two keys are examined; other entries in the packet are ignored here.
        foreach (var p in changes.Where(p => p.Key is "GiderTuru" or "GiderKategorisi"))
        {
            // Any card type other than 4 or 6 is rejected as soon as either key is present,
            // whatever its value.
            if (type is not (4 or 6)) throw new CardRuleException("Gider bilgileri yalnız hizmet kartında değiştirilebilir.", 400);
            // A null value or a key with no list in choices is rejected the same way as an
            // unlisted value.
            if (p.Value is null || !choices.TryGetValue(p.Key, out var options) || !options.Contains(p.Value)) throw new CardRuleException("Gider bilgisi ERP seçim listesinde bulunmuyor: " + p.Key, 400);
        }
    }

    /// Kısıtsız kullanıcıya ya da kodu ve bölümü kapsamda olan kayda erişim verir.
    public static bool InScope(bool unrestricted, IEnumerable<string> codes, IEnumerable<string> departments, string code, string department) => unrestricted || (string.IsNullOrEmpty(code) || codes.Contains(code)) && (string.IsNullOrEmpty(department) || departments.Contains(department));
}
