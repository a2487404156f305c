/*
 * Supports looking up a customer in a taxpayer web service. ServiceUri resolves and restricts the
 * endpoint, QueryId picks and checks the number to query, and Map turns a returned field
 * dictionary into form field values. Bad input raises CardRuleException with a status code.
 */
using System.Globalization;
namespace BrivoVel.Application;
public static class CustomerTaxpayerRules
{
    public const string SecureServiceUrl = "https://taxpayer-service.example/VknoService.asmx";
    public const string LegacyServiceUrl = "http://taxpayer-service.example/VknoService.asmx";
    public static Uri ServiceUri(string? configured, bool allowLegacyHttp)
    {
        // A null setting falls back to SecureServiceUrl. Relative addresses and addresses with
        // user info or a fragment are refused.
        if (!Uri.TryCreate(configured ?? SecureServiceUrl, UriKind.Absolute, out var uri) || uri.UserInfo != "" || uri.Fragment != "")
            throw new CardRuleException("Mükellef servisi adresi geçersiz.", 409);
        // HTTPS is always accepted. Plain HTTP is accepted only for loopback hosts or, when
        // allowLegacyHttp is set, for exactly LegacyServiceUrl, compared case-insensitively.
        if (uri.Scheme == "https" || (uri.Scheme == "http" && (uri.IsLoopback || (allowLegacyHttp && uri.AbsoluteUri.Equals(LegacyServiceUrl, StringComparison.OrdinalIgnoreCase)))))
            return uri;
        throw new CardRuleException("Şifresiz mükellef servisi bağlantısı etkin değil. ERP HTTP uyumluluğu açıkça onaylanıp yapılandırılmalıdır.", 409);
    }
    public static string QueryId(string? tax, string? identity)
    {
        // A non-blank tax number wins over the identity number.
        var raw = string.IsNullOrWhiteSpace(tax) ? identity?.Trim() : tax.Trim();
        // The range check admits only ASCII 0-9, so other Unicode digits are rejected.
        if (raw is null || raw.Length is not (10 or 11) || raw.Any(c => c is < '0' or > '9')) throw new CardRuleException("Sorgulama için 10 haneli Vergi No veya 11 haneli TCK No giriniz.", 400);
        return raw;
    }
    public static Dictionary<string, string> Map(IReadOnlyDictionary<string, string> row, string queried)
    {
        // Missing keys and null values both read as an empty string.
        string S(string key) => row.GetValueOrDefault(key) ?? "";
        var types = new[] { "Gerçek Kişi", "Adi Ortaklık", "Kollektif Şirket", "Adi Komandit Şirket", "Eshamlı Komandit Şirket", "Limited Şirket", "Anonim Şirket", "Kooperatif", "Diğer Şirket", "Avukatlık Ortaklığı", "İş Ortaklığı", "Banka Şubesi" };
        // turu must lie in 1..12 because it indexes types as turu-1. Otherwise nothing is mapped.
        if (!int.TryParse(S("sirketinTuru"), out var turu) || turu < 1 || turu > types.Length) throw new CardRuleException("Servisin döndürdüğü işletme türü desteklenmiyor; form değiştirilmedi.", 400);
        // An unparseable or missing start date leaves the field empty.
        var start = DateTime.TryParseExact(S("iseBaslamaTarihiTxt"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy") : "";
        // Status is "Terk" only for code "2" and "Faal" for any other value, including empty.
        var map = new Dictionary<string, string> { ["Adi"] = (S("ad") + " " + S("soyad") + " " + S("unvan")).Trim(), ["Adres"] = S("adresBilgileriadresmahalleSemt") + " " + S("adresBilgileriadresSokak") + " " + S("adresBilgileriadresdisKapiNo") + " / " + S("adresBilgileriadresIcKapiNo"), ["Ilce"] = S("adresBilgileriadresIlceAdi"), ["Il"] = S("adresBilgileriadresIlAdi"), ["VergiDaire"] = S("VergiDairesiAdi"), ["VergiNo"] = S("vkn"), ["Ulke"] = "TR", ["SirketTuru"] = turu == 1 ? "0" : "1", ["Not1"] = "Durumu: " + (S("faalTerkDurumu") == "2" ? "Terk" : "Faal") + "\n Meslek Durumu Nace : " + S("NACEFaaliyetKoduveTanimiFaaliyetAdi") + "\nİşletme Türü:" + types[turu - 1] + "\nİşe Başlama Tarih:" + start };
        // When the service returns no tckn, an 11-digit queried number is used as TckNo.
        if (S("tckn") != "") map["TckNo"] = S("tckn"); else if (queried.Length == 11) map["TckNo"] = queried;
        if (turu == 1) { map["SahisAdi"] = S("ad"); map["SahisSoyadi"] = S("soyad"); }
        return map;
    }
}
