/*
 * Describes related-material screens and supports creating materials in bulk from a base card. Two
 * records hold the screen metadata: a mode lists its table, its fields and whether rows are tied
 * to a company column. MaterialQuickCreate checks a whole save request once with Validate. For
 * each row, Values then builds a column map: every inherited column is copied from the base card's
 * dictionary, and the row's own inputs are laid over it. Bad input raises CardRuleException with
 * code 400, and a base-card column that is missing raises it with 409.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record MaterialRelatedField(
    string Key,
    string Label,
    bool Required = false,
    string Kind = "text",
    string? Reference = null,
    string[]? Choices = null,
    int? Maximum = null);

/// <summary>
/// Only the CompanyColumn and CompanyScoped flags drive CompanyField; the other flags are carried
/// as data.
/// </summary>
public sealed record MaterialRelatedMode(
    string Key,
    string Table,
    string Title,
    MaterialRelatedField[] Fields,
    bool CompanyScoped = false,
    bool CanDelete = true,
    string? CompanyColumn = null,
    bool IndividualKey = false,
    bool NumberedRows = false)
{
    /// <summary>
    /// An explicit column wins over the flag. For example, CompanyColumn "X" gives "X" whether
    /// scoped or not; null with CompanyScoped true gives "SirketKodu"; null with false gives null.
    /// </summary>
    public string? CompanyField => CompanyColumn ?? (CompanyScoped ? "SirketKodu" : null);
}

public static class MaterialQuickCreate
{
    public const string Program = "1-2-11";
    /// <summary>
    /// Row keys a caller may send; Validate rejects any key outside this list, and also rejects
    /// "Resim" although it is listed.
    /// </summary>
    public static readonly string[] Fields = ["Kodu", "Adi", "Brm1", "Brm2", "Brm2Carpan", "Barkod1", "KategoriKodu", "Ozelkod1", "Resim", "Adi2", "Adi3", "NetKg", "BrutKg"];
    /// <summary>
    /// Inputs that must parse with Number; an absent or empty value counts as valid.
    /// </summary>
    public static readonly string[] Numbers = ["Brm2Carpan", "NetKg", "BrutKg"];
    /// <summary>
    /// Base-card columns copied as-is into each new row; every one must exist in the source
    /// dictionary or Values fails.
    /// </summary>
    public static readonly string[] Inherited =
    [
        "SirketKodu", "BolumKodu", "Turu", "Aktif", "AltKategorikodu", "GrupKodu", "Ozelkod2", "Ozelkod3", "Ozelkod4", "Ozelkod5",
        "Kdv", "AlisKdv", "MuhasebeHesapAlis", "MuhasebeHesapSatis", "MuhasebeHesapAlisKdv", "MuhasebeHesapSatisKdv", "MuhasebeHesapDiger",
        "OdemeKodu", "StokDurmaGunSayisi", "Brm1Hacim", "Brm2NetKg", "Brm2BrutKg", "Brm2Hacim", "Brm2Bolen", "Brm3", "Brm3Carpan",
        "Brm3NetKg", "Brm3BrutKg", "Brm3Hacim", "Brm3Bolen", "Brm4", "Brm4Carpan", "Brm4NetKg", "Brm4BrutKg", "Brm4Hacim", "Brm4Bolen",
        "Aciklama1", "Aciklama2", "TaritiliUrun", "DisProgramFiziksel", "TeknikServisTakipli", "MalzemeSinifId", "TevfikatSatisPay", "TevfikatSatisPayda",
        "TevfikatAlisPay", "TevfikatAlisPayda", "TevfikatVar", "DevirId", "UretimKgDaKullanıilanAmbalaj", "WebResimYol", "WebBasicFiyat", "WebKampanyaliUrun",
        "WebBasicFiyatBrut", "WebOneCikanUrun", "WebResimYol2", "WebResimYol3", "WebResimYol4", "WebResimYol5", "WebStok", "HtmlData", "LotTakibi",
        "MuhasebeHesapSarf", "MuhasebeHesapUretimdenGiris", "MuhasebeHesapFire", "MuhasebeHesapSatisIade", "MuhasebeHesapAlimIade", "En", "Boy", "Yukseklik", "OlcuBrm",
        "GtipKodu", "DinamikNumaraSablonuId", "MuhasebeHesapSatisYurtDisi", "MuhasebeHesapSatisIhracKayitli", "EkVergiOrani", "EkVergiKdvOrani", "EkVergiKodu", "EkVergiOraniAlis",
        "ETicaretFiyat", "ETicaretYayinla", "PazarYeriFiyatTrendyol", "PazarYeriFiyatN11", "PazarYeriFiyatHepsiBurada", "PazarYeriFiyatGittiGidiyor", "PazarYeriFiyatCicekSepeti",
        "PazarYeriGonderTrendyol", "PazarYeriGonderN11", "PazarYeriGonderHepsiburada", "PazarYeriGonderGittigidiyor", "PazarYeriGonderCicekSepeti", "EticaretHtmlAciklama",
        "PazarYeriKategoriIdTrendyol", "PazarYeriMarkaiIdTrendyol", "PazarYeriKargoFirmasiTrendyol", "UretimYeriUlke", "EtiketCarpan", "EtiketBolen", "MuhasebeSayimEksikHesabi",
        "MuhasebeSayimFazlasiHesabi", "PazarYeriKargoFirmasiHepsiburada", "PazarYeriKargoFirmasiCicekSepeti", "PazarYeriHepsiBuradaSku", "MuhasebeHesapSatisIadeKdv",
        "MuhasebeHesapAlimIadeKdv", "KimyasalAktifMaddeDegeri", "ProjeId", "TasinmazTipi", "InsaatBlok", "InsaatKat", "InsaatNo", "UreticiKodu", "PazarYeriEntegraId",
        "DepozitoBaglantiId", "PazarYeriFiyatAmazon", "PazarYeriGonderAmazon", "PazarYeriFiyatAliexpress", "PazarYeriGonderAliexpress", "PazarYeriFiyatEptt", "PazarYeriGonderEptt",
        "DepoKonumBolum", "DepoKonumBlok", "DepoKonumKat", "DepoKonumRaf", "TedarikTuru", "TevkifatKodu", "PazarYeriFiyatAmazonBrut", "PazarYeriFiyatAliexpressBrut",
        "PazarYeriFiyatEpttBrut", "PazarYeriFiyatTrendyolBrut", "PazarYeriFiyatN11Brut", "PazarYeriFiyatCicekSepetiBrut", "PazarYeriFiyatN11ProBrut", "PazarYeriFiyatN11Pro",
        "HksUrunCinsId", "HksUrunMiktarBrm1Id", "HksAnalizeGonderilir", "FiyatS1", "FiyatS2", "FiyatS3", "FiyatS4", "FiyatS5", "FiyatA1", "FiyatA2", "FiyatA3", "FiyatA4", "FiyatA5",
        "FiyatM1", "FiyatM2", "FiyatM3", "FiyatSI1", "FiyatSI2", "FiyatAI1", "FiyatAI2", "BinekAracGiderleri", "BinekAracKiralama", "MuhasebeKKEGHesabi", "PazarYeriSentosId",
        "PazarYeriFiyatHepsiBuradaBrut", "KaynakSirketMalzemeId", "YetkiKodu", "B2bYayinla", "Tipi1", "Tipi2", "Tipi3", "Tipi4", "Tipi5", "EkAlan1", "EkAlan2", "EkAlan3", "EkAlan4",
        "EkAlan5", "Marka", "B2BEticaretEftKartIndirimOrani", "MalFazlasi", "MalFazlasiHediyesi", "MalFazlasi2", "MalFazlasiHediyesi2", "MalFazlasi3", "MalFazlasiHediyesi3",
        "FiyatDovizliMaliyet1", "FiyatDovizliMaliyet1DovizTuru", "ReelStokGunu", "ReelFifoDegeri", "ReelStokMiktari", "ReelStokZamani", "ReelAlisDegeri", "ReelFifoFiyat", "ReelSonAlisFiyat",
        "PosPluNo", "RestaurantYazicisi", "RestaurantUrunu", "ReelSonAlimdanSonraGecenGun", "RestaurantSecenek1", "RestaurantSecenek2", "RestaurantSecenek3", "RestaurantSecenek4",
        "RestaurantSecenek5", "RestaurantSecenek6", "MetalSacUrunu", "FiyatS1D", "FiyatS2D", "FiyatS3D", "FiyatS4D", "FiyatS5D"];

    /// <summary>
    /// Null or empty gives null, not zero. Parsing uses the invariant culture and allows only a
    /// leading sign and a decimal point: "-2.50" gives -2.50m, while "1,5", "1e3", "1,000" and " 5"
    /// all throw.
    /// </summary>
    public static decimal? Number(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            throw new CardRuleException("Geçerli bir ondalık değer girin.", 400, null);
        return number;
    }

    public static void Validate(MaterialQuickSave input)
    {
        // Scope and SourceVersion must be exactly 64 characters, SourceId positive, and there must
        // be 1 to 1000 rows, each non-null with a positive Row and non-null Values. Row numbers
        // must be unique: rows 1, 2, 2 fail because 2 distinct values differ from a length of 3.
        // The || chain short-circuits, so Rows is only enumerated once it is known to be non-null
        // and non-empty.
        if (input.Scope?.Length != 64 || input.SourceId <= 0 || input.SourceVersion?.Length != 64
            || input.Rows is not { Length: > 0 and <= 1_000 }
            || input.Rows.Any(r => r is null || r.Row <= 0 || r.Values is null)
            || input.Rows.Select(r => r.Row).Distinct().Count() != input.Rows.Length)
            throw new CardRuleException("Baz malzeme seçimi ve kayıt satırları geçersiz.", 400, null);
        foreach (var row in input.Rows)
        {
            // Each value is limited to 4000 characters; a null value passes.
            if (row.Values.Any(p => !Fields.Contains(p.Key) || p.Key == "Resim" || p.Value?.Length > 4_000))
                throw new CardRuleException("Desteklenmeyen hızlı malzeme alanı.", 400, null);
            // The parsed result is discarded; the call only lets Number's exception reject bad
            // decimals before any row is built.
            foreach (var field in Numbers) _ = Number(row.Values.GetValueOrDefault(field));
        }
    }

    public static Dictionary<string, object?> Values(IReadOnlyDictionary<string, object?> source, MaterialQuickRow row)
    {
        // An absent key reads as an empty string.
        string Text(string field) => row.Values.GetValueOrDefault(field) ?? "";
        // ToDictionary copies each inherited column and throws on the first missing one, naming
        // it.
        var values = Inherited.ToDictionary(k => k, k => source.TryGetValue(k, out var value)
            ? value : throw new CardRuleException("ERP baz kart alanı bulunamadı: " + k, 409, null));
        // These four always take the row's text, even when empty, so a blank name clears the base
        // value instead of keeping it.
        foreach (var field in new[] { "Kodu", "Adi", "Adi2", "Adi3" })
            values[field] = Text(field);
        // Here a non-empty input wins; otherwise the source value is kept, or null if the source
        // lacks the target. The KategoriKodu input is written under the target key "Kategorikodu".
        foreach (var (input, target) in new[] { ("KategoriKodu", "Kategorikodu"), ("Ozelkod1", "Ozelkod1"), ("Brm1", "Brm1"), ("Brm2", "Brm2") })
            values[target] = Text(input) != "" ? Text(input) : source.GetValueOrDefault(target);
        var carpan = Number(Text("Brm2Carpan"));
        // "12" stores 12m, exactly 1 keeps the base card's value, and an empty input stores null,
        // since null never equals 1m.
        values["Brm2Carpan"] = carpan == 1m ? source.GetValueOrDefault("Brm2Carpan") : carpan;
        // Empty weight inputs become 0 rather than null or the base value.
        values["Brm1NetKg"] = Number(Text("NetKg")) ?? 0m;
        values["Brm1BrutKg"] = Number(Text("BrutKg")) ?? 0m;
        return values;
    }
}
