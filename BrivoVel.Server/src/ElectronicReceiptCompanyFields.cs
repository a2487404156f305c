/*
 * Holds the set of company field names for electronic receipts: identity, address and contact
 * data, tax and registry numbers, and flags and XSLT or design settings for e-invoice output.
 */
namespace BrivoVel.Server;

internal static class ElectronicReceiptCompanyFields
{
    /// <summary>
    /// Uses the default case-sensitive string comparer, so lookups must match these names exactly.
    /// </summary>
    internal static readonly HashSet<string> Fields = ["Adi", "Adres", "DovizliEfaturaTLCinsindenGonder", "EfaturaBakiyeBilgisiYazilsin", "EfaturaBakiyeNormalBelge",
        "EfaturaBuyersItemIdentificationAliciUrunKoduYazilsin", "EfaturaKalemleriMalzemeAdinaGoreSirala", "EfaturaMalzemeAdiKullanimSekli", "EfaturadaKgBilgisiYazilsin",
        "EfaturadaOncekiBakiyeGosterilmesin", "EfaturalardaAciklamadaSoforBilgisiYazilsin", "EfaturalardaBarkodGorunsun", "EfaturalardaSatirKalemAciklamasidaYazilsin",
        "EfaturaveEirsaliyedeMalzemeAd2DoluysaonceAd2Yazilsin", "Email", "EmustahsilDizaynDosyasi", "Fax", "Il", "Ilce", "InternetAdresi", "MersisNo", "Tel",
        "TicaretSicilNo", "TicariUnvani", "Ulke", "VNo", "Vdairesi", "XsltEadisyon", "XsltEmm", "YetkiliAdi", "YetkiliSoyadi"];
}
