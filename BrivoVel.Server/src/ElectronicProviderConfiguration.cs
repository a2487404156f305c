/*
 * Turns a company settings dictionary into the bridge input for an e-invoice provider. The choices
 * are a postbox module, a direct GIB connection, or an integrator account (edm, uyumsoft, smart)
 * with its addresses and credentials. Archive requests skip the first two choices.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ElectronicProviderConfiguration
{
    internal static ElectronicBridgeInput Resolve(IReadOnlyDictionary<string, object?> company, bool archive = false)
    {
        // Checked before the direct flag, so the postbox route wins when both are true; only real
        // bool values count.
        if (!archive && company.GetValueOrDefault("EfaturaCanliEntegrasyonLbModulAktif") is bool lbActive && lbActive)
            return new("postbox", "", "", "", "", "", "", "", "", "XML");
        if (!archive && company.GetValueOrDefault("EfaturaCanliEntegrasyon") is bool active && active)
            return new("gib", "", Text(company, "EfaturaPortalAdresi") == "" ? "https://merkeztest.gib.gov.tr/EFaturaMerkez/services/EFatura" : Text(company, "EfaturaPortalAdresi"),
                "", "", "", "", "", "", "XML");
        // A missing EntegratorTuru reads as 0, and any code other than 3 or 4, such as 0 or 7,
        // selects smart.
        var provider = Convert.ToInt32(company.GetValueOrDefault("EntegratorTuru") ?? 0);
        var kind = provider switch { 3 => "edm", 4 => "uyumsoft", _ => "smart" };
        var url = kind == "smart" ? ElectronicServiceAddresses.Resolve(company, "SmartQueryServiceUrl") : Text(company, "EfaturaPortalAdresi");
        if (kind == "edm" && url == "") url = "https://portal2.edmbilisim.com.tr/EFaturaEDM/EFaturaEDM.svc";
        // Every integrator needs a URL, user name and password; only the message differs for
        // smart.
        if (url == "" || Text(company, "EntegratorKullaniciAdi") == "" || Text(company, "EntegratorSifre") == "") throw new CardRuleException(kind == "smart" ? "Şirket Tanımları > E-Entegratör Bilgileri bölümünde Kullanıcı Kodu ve parola bilgilerini tamamlayın." : "Şirket Tanımları > E-Entegratör Bilgileri bölümünde Service Host, Kullanıcı Kodu ve parola bilgilerini tamamlayın.", 409);
        // For non-smart kinds the second address is a fixed smartdonusum endpoint picked by the
        // archive flag.
        return new(kind, "", url, kind == "smart" ? ElectronicServiceAddresses.Resolve(company, archive ? "SmartArchiveServiceUrl" : "SmartInvoiceServiceUrl") : archive ? "http://servis.smartdonusum.com/EArchiveInvoiceService/EArchiveInvoiceWS" : "http://servis.smartdonusum.com/InvoiceService/InvoiceWS", Text(company, "EntegratorKullaniciAdi"), Text(company, "EntegratorSifre"), "", "", "", "XML", "", "", "", "", "", "", "", "", archive);
    }
    /// <summary>
    /// Missing or null values become empty strings, so the emptiness checks above cover both.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, object?> company, string key) => (Convert.ToString(company.GetValueOrDefault(key)) ?? "").Trim();
}
