/*
 * Builds fixed column layouts for four dispatch grids: a sales list, a purchase list and a
 * line-item grid for each. Every layout pairs an id, a Turkish title and an API endpoint with a
 * list of ScreenColumn entries. Get maps a kind string to a list layout. For "credit" it copies
 * the sales layout and gives the copy its own id, title and endpoint. Detail maps the same kind
 * strings to a line-item layout. All state lives in static readonly fields that are initialised
 * before Get or Detail reads them, so the credit copy always starts from a fully built Sales
 * value.
 */
using System.Net.Mail;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// The class is static and internal, so no instances exist and each definition is one shared value
/// visible only inside this assembly. The fields are readonly and cannot be reassigned, which is
/// why Get derives its credit variant with a with-expression instead of changing Sales.
/// </summary>
internal static class DispatchScreen
{
    /// <summary>
    /// Each ScreenColumn here is built from positional arguments: key, header text, width, field
    /// name, a value type of "boolean", "text", "date" or "number", then three flags. Every sales
    /// column sets the first two flags true. The third flag is true for all columns except the last
    /// five, from DispatchId to IlkMalzemeAdi, which set it false. Key and field name match
    /// everywhere except DispatchId, which reads field "Id" and is typed text. The purchase layout
    /// instead uses BelgeId for both key and field and types it as a number.
    /// </summary>
    internal static readonly ScreenDefinition Sales = new("dispatches-sales", "Satış İrsaliyeleri", "/api/dispatches/sales",
        new ScreenColumn("Durumu", "Durum", 45, "Durumu", "boolean", true, true, true),
        new ScreenColumn("GizliBelge", "G.B", 31, "GizliBelge", "boolean", true, true, true),
        new ScreenColumn("GibeGonderildi", "GİB’e Gönderildi", 81, "GibeGonderildi", "boolean", true, true, true),
        new ScreenColumn("FaturalanmaDurumu", "Faturalanma Durumu", 110, "FaturalanmaDurumu", "text", true, true, true),
        new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
        new ScreenColumn("No", "No", 120, "No", "text", true, true, true),
        new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text", true, true, true),
        new ScreenColumn("CariAdi", "Cari Hesap Adı", 180, "CariAdi", "text", true, true, true),
        new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true, true),
        new ScreenColumn("Net", "Net Tutar", 120, "Net", "number", true, true, true),
        new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
        new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
        new ScreenColumn("Aciklama", "Açıklama", 120, "Aciklama", "text", true, true, true),
        new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 177, "CariAdi2", "text", true, true, true),
        new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", true, true, true),
        new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true, true),
        new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, true),
        new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, true),
        new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
        new ScreenColumn("FaturaNo", "Fatura No", 119, "FaturaNo", "text", true, true, true),
        new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number", true, true, true),
        new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true, true),
        new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, true),
        new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true, true),
        new ScreenColumn("DovizTuruYazi", "Döviz Turu", 120, "DovizTuruYazi", "text", true, true, true),
        new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number", true, true, true),
        new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "number", true, true, true),
        new ScreenColumn("Sube", "Şube", 120, "Sube", "text", true, true, true),
        new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text", true, true, true),
        new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true, true),
        new ScreenColumn("Eirsaliye", "E-irsaliye", 120, "Eirsaliye", "boolean", true, true, true),
        new ScreenColumn("TasiyiciPlaka", "Tasiyici Plaka", 120, "TasiyiciPlaka", "text", true, true, true),
        new ScreenColumn("TasiyiciVkno", "Tasiyici Vkno", 120, "TasiyiciVkno", "text", true, true, true),
        new ScreenColumn("TasiyiciAdi", "TasiyiciAdi", 120, "TasiyiciAdi", "text", true, true, true),
        new ScreenColumn("DorsePlaka", "DorsePlaka", 120, "DorsePlaka", "text", true, true, true),
        new ScreenColumn("SoforAdi", "Sofor Adi", 120, "SoforAdi", "text", true, true, true),
        new ScreenColumn("Yazdirildi", "Yazdirildi", 120, "Yazdirildi", "boolean", true, true, true),
        new ScreenColumn("YazdirlimaSayisi", "Yazdirlima Sayisi", 87, "YazdirlimaSayisi", "text", true, true, true),
        new ScreenColumn("YazdirmaZamani", "YazdirmaZamani", 87, "YazdirmaZamani", "date", true, true, true),
        new ScreenColumn("SirketAktarildi", "Diğer Sirkete Aktarildi", 120, "SirketAktarildi", "text", true, true, true),
        new ScreenColumn("SonAktarilanSirket", "Son Aktarılan Şirket", 120, "SonAktarilanSirket", "text", true, true, true),
        new ScreenColumn("MiktarNetKg", "Miktar Net Kg", 120, "MiktarNetKg", "number", true, true, true),
        new ScreenColumn("MiktarBrutKg", "Miktar Brut Kg", 120, "MiktarBrutKg", "number", true, true, true),
        new ScreenColumn("MiktarHacimDs", "Miktar Hacim Ds", 120, "MiktarHacimDs", "number", true, true, true),
        new ScreenColumn("OdemePlanlandi", "Odeme Planlandi", 120, "OdemePlanlandi", "boolean", true, true, true),
        new ScreenColumn("OdemePlanlananTarih", "Odeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", true, true, true),
        new ScreenColumn("CariGrupAdi", "Cari Grup Adı", 120, "CariGrupAdi", "text", true, true, true),
        new ScreenColumn("Maliyet", "Maliyet", 120, "Maliyet", "number", true, true, true),
        new ScreenColumn("KarZarar", "K/Z Tutar", 120, "KarZarar", "number", true, true, true),
        new ScreenColumn("AmbarKodu", "Ambar Kodu", 120, "AmbarKodu", "text", true, true, true),
        new ScreenColumn("AmbarAdi", "Ambar Adı", 120, "AmbarAdi", "text", true, true, true),
        new ScreenColumn("TevfikatTutar", "TevfikatTutar", 120, "TevfikatTutar", "number", true, true, true),
        new ScreenColumn("DisTicaret", "DisTicaret", 120, "DisTicaret", "text", true, true, true),
        new ScreenColumn("IhracatNo", "IhracatNo", 120, "IhracatNo", "text", true, true, true),
        new ScreenColumn("ResmiCariAdi", "Resmi Cari Hesap Adı", 120, "ResmiCariAdi", "text", true, true, true),
        new ScreenColumn("SonYazdiranKullanici", "SonYazdiranKullanici", 120, "SonYazdiranKullanici", "text", true, true, true),
        new ScreenColumn("YazdirmaAlani", "YazdirmaAlani", 120, "YazdirmaAlani", "text", true, true, true),
        new ScreenColumn("NakliyeBrmFiyati", "Nakliye BrmFiyati", 120, "NakliyeBrmFiyati", "number", true, true, true),
        new ScreenColumn("NakliyeTutari", "Nakliye Tutari", 120, "NakliyeTutari", "number", true, true, true),
        new ScreenColumn("NakliyeBedelsiz", "Nakliye Bedelsiz", 120, "NakliyeBedelsiz", "text", true, true, true),
        new ScreenColumn("NakliyeMiktari", "Nakliye Miktari", 120, "NakliyeMiktari", "number", true, true, true),
        new ScreenColumn("YuklendiDurumu", "Yüklendi Durumu", 120, "YuklendiDurumu", "text", true, true, true),
        new ScreenColumn("YukleyenAdiSoyadi", "Yükleyen Adı Soyadı", 120, "YukleyenAdiSoyadi", "text", true, true, true),
        new ScreenColumn("YuklemeTarihi", "Yükleme Tarihi", 120, "YuklemeTarihi", "date", true, true, true),
        new ScreenColumn("DispatchId", "BelgeId", 125, "Id", "text", true, true, false),
        new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
        new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
        new ScreenColumn("IlkMalzemeKodu", "İlk Malzeme Kodu", 120, "IlkMalzemeKodu", "text", true, true, false),
        new ScreenColumn("IlkMalzemeAdi", "İlk Malzeme Adı", 120, "IlkMalzemeAdi", "text", true, true, false));

/// <summary>
/// Line-item layout for sales dispatches, using the same endpoint string as the Sales list. Its ten
/// columns are identical in key, width and type to PurchasesDetails, so the two detail layouts
/// differ only in id, title and endpoint. All three flags are true on every column, unlike the last
/// five list columns. Detail returns this value for both "sales" and "credit", so credit line items
/// keep this sales id and endpoint rather than the credit ones.
/// </summary>
internal static readonly ScreenDefinition SalesDetails = new("dispatches-salesDetails", "Satış İrsaliyeleri", "/api/dispatches/sales", 
                new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text", true, true, true), 
                                            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text", true, true, true), 
                                            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number", true, true, true), 
                                            new ScreenColumn("Brm", "Brm", 120, "Brm", "text", true, true, true), 
                                            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number", true, true, true), 
                                            new ScreenColumn("Brut", "Brut", 120, "Brut", "number", true, true, true), 
                                            new ScreenColumn("Net", "Net", 120, "Net", "number", true, true, true), 
                                            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number", true, true, true), 
                                            new ScreenColumn("GenelTutar", "GenelTutar", 120, "GenelTutar", "number", true, true, true), 
                                            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text", true, true, true));

    /// <summary>
    /// Purchase list layout, built with the same argument pattern as Sales. Compared with Sales it
    /// drops SirketAktarildi, SonAktarilanSirket, Maliyet, KarZarar, YuklendiDurumu,
    /// YukleyenAdiSoyadi and YuklemeTarihi, and it replaces IhracatNo with IthalatNo. FaturaNo,
    /// DurumuYazi and Isk come in a different order, and YazdirmaZamani now comes before
    /// YazdirlimaSayisi. Some shared keys have other widths; for example CariAdi is 224 here
    /// against 180 in Sales. DovizTuruYazi and DovizTuru share the header "Döviz Türü", so only key
    /// and field tell them apart. The last five columns again set the third flag false.
    /// </summary>
    internal static readonly ScreenDefinition Purchases = new("dispatches-purchases", "Alım İrsaliyeleri", "/api/dispatches/purchases",
        new ScreenColumn("Durumu", "Durum", 41, "Durumu", "boolean", true, true, true),
        new ScreenColumn("GizliBelge", "G.B.", 36, "GizliBelge", "boolean", true, true, true),
        new ScreenColumn("GibeGonderildi", "GİB’e Gönderildi", 78, "GibeGonderildi", "boolean", true, true, true),
        new ScreenColumn("FaturalanmaDurumu", "Faturalanma Durumu", 110, "FaturalanmaDurumu", "text", true, true, true),
        new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
        new ScreenColumn("No", "No", 120, "No", "text", true, true, true),
        new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text", true, true, true),
        new ScreenColumn("CariAdi", "Cari Hesap Adı", 224, "CariAdi", "text", true, true, true),
        new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true, true),
        new ScreenColumn("Net", "Net Tutar", 120, "Net", "number", true, true, true),
        new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
        new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
        new ScreenColumn("Aciklama", "Açıklama", 199, "Aciklama", "text", true, true, true),
        new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 120, "CariAdi2", "text", true, true, true),
        new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", true, true, true),
        new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true, true),
        new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, true),
        new ScreenColumn("FaturaNo", "Fatura No", 117, "FaturaNo", "text", true, true, true),
        new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true, true),
        new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, true),
        new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
        new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number", true, true, true),
        new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, true),
        new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true, true),
        new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", true, true, true),
        new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number", true, true, true),
        new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "number", true, true, true),
        new ScreenColumn("Sube", "Cari Hesap Şube", 89, "Sube", "text", true, true, true),
        new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text", true, true, true),
        new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true, true),
        new ScreenColumn("Eirsaliye", "Eirsaliye", 120, "Eirsaliye", "boolean", true, true, true),
        new ScreenColumn("TasiyiciPlaka", "TasiyiciPlaka", 120, "TasiyiciPlaka", "text", true, true, true),
        new ScreenColumn("TasiyiciVkno", "Tasiyici Vkno", 120, "TasiyiciVkno", "text", true, true, true),
        new ScreenColumn("TasiyiciAdi", "TasiyiciAdi", 120, "TasiyiciAdi", "text", true, true, true),
        new ScreenColumn("DorsePlaka", "Dorse Plaka", 120, "DorsePlaka", "text", true, true, true),
        new ScreenColumn("SoforAdi", "Sofor Adi", 120, "SoforAdi", "text", true, true, true),
        new ScreenColumn("Yazdirildi", "Yazdirıldı", 120, "Yazdirildi", "boolean", true, true, true),
        new ScreenColumn("YazdirmaZamani", "Yazdırma Zamanı", 90, "YazdirmaZamani", "date", true, true, true),
        new ScreenColumn("YazdirlimaSayisi", "Yazdırma Sayısı", 83, "YazdirlimaSayisi", "text", true, true, true),
        new ScreenColumn("MiktarNetKg", "Miktar Net Kg", 120, "MiktarNetKg", "number", true, true, true),
        new ScreenColumn("MiktarBrutKg", "Miktar Brut Kg", 120, "MiktarBrutKg", "number", true, true, true),
        new ScreenColumn("MiktarHacimDs", "Miktar Hacim Ds", 120, "MiktarHacimDs", "number", true, true, true),
        new ScreenColumn("OdemePlanlandi", "Odeme Planlandi", 120, "OdemePlanlandi", "boolean", true, true, true),
        new ScreenColumn("OdemePlanlananTarih", "Odeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", true, true, true),
        new ScreenColumn("CariGrupAdi", "Cari Grup Adi", 120, "CariGrupAdi", "text", true, true, true),
        new ScreenColumn("AmbarKodu", "Ambar Kodu", 120, "AmbarKodu", "text", true, true, true),
        new ScreenColumn("AmbarAdi", "Ambar Adı", 120, "AmbarAdi", "text", true, true, true),
        new ScreenColumn("TevfikatTutar", "TevfikatTutar", 120, "TevfikatTutar", "number", true, true, true),
        new ScreenColumn("DisTicaret", "DisTicaret", 120, "DisTicaret", "text", true, true, true),
        new ScreenColumn("IthalatNo", "Ithalat No", 120, "IthalatNo", "text", true, true, true),
        new ScreenColumn("ResmiCariAdi", "Resmi Cari Adı", 120, "ResmiCariAdi", "text", true, true, true),
        new ScreenColumn("SonYazdiranKullanici", "SonYazdiranKullanici", 120, "SonYazdiranKullanici", "text", true, true, true),
        new ScreenColumn("YazdirmaAlani", "YazdirmaAlani", 120, "YazdirmaAlani", "text", true, true, true),
        new ScreenColumn("NakliyeBrmFiyati", "Nakliye BrmFiyati", 120, "NakliyeBrmFiyati", "number", true, true, true),
        new ScreenColumn("NakliyeTutari", "Nakliye Tutari", 120, "NakliyeTutari", "number", true, true, true),
        new ScreenColumn("NakliyeBedelsiz", "Nakliye Bedelsiz", 120, "NakliyeBedelsiz", "text", true, true, true),
        new ScreenColumn("NakliyeMiktari", "Nakliye Miktari", 120, "NakliyeMiktari", "number", true, true, true),
        new ScreenColumn("BelgeId", "BelgeId", 125, "BelgeId", "number", true, true, false),
        new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
        new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
        new ScreenColumn("IlkMalzemeKodu", "İlk Malzeme Kodu", 120, "IlkMalzemeKodu", "text", true, true, false),
        new ScreenColumn("IlkMalzemeAdi", "İlk Malzeme Adı", 120, "IlkMalzemeAdi", "text", true, true, false));

/// <summary>
/// Line-item layout for purchase dispatches, with the same ten columns, widths and types as
/// SalesDetails. Only the id, the title and the endpoint "/api/dispatches/purchases" differ. Detail
/// returns it for every kind other than "sales" and "credit".
/// </summary>
internal static readonly ScreenDefinition PurchasesDetails = new("dispatches-purchasesDetails", "Alım İrsaliyeleri", "/api/dispatches/purchases", 
                new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text", true, true, true), 
                                            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text", true, true, true), 
                                            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number", true, true, true), 
                                            new ScreenColumn("Brm", "Brm", 120, "Brm", "text", true, true, true), 
                                            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number", true, true, true), 
                                            new ScreenColumn("Brut", "Brut", 120, "Brut", "number", true, true, true), 
                                            new ScreenColumn("Net", "Net", 120, "Net", "number", true, true, true), 
                                            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number", true, true, true), 
                                            new ScreenColumn("GenelTutar", "GenelTutar", 120, "GenelTutar", "number", true, true, true), 
                                            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text", true, true, true));

    /// <summary>
    /// Matches kind exactly and case-sensitively. "sales" and "purchases" return the shared fields
    /// themselves. "credit" builds a new copy of Sales on each call, replacing only Id, Title and
    /// Endpoint, so every other member comes from Sales. Any other value, including null or
    /// "Sales", falls to the discard arm and throws ArgumentException. For example,
    /// Get("credit").Endpoint is "/api/dispatches/credit" and its Id is "dispatches-credit", yet it
    /// lists the same DispatchId column that reads field "Id".
    /// </summary>
    internal static ScreenDefinition Get(string kind) => kind switch { "credit" => Sales with { Id = "dispatches-credit", Title = "Veresiye (Borç) Fişleri", Endpoint = "/api/dispatches/credit" }, "sales" => Sales, "purchases" => Purchases, _ => throw new ArgumentException("Fatura ekranı geçersiz.") };
    /// <summary>
    /// Unlike Get, this never throws. "sales" and "credit" give SalesDetails, and every other
    /// string, including "purchases", unknown values and null, gives PurchasesDetails. So Get("x")
    /// throws where Detail("x") quietly returns the purchase line layout, and a caller that only
    /// uses Detail gets no error for a bad kind.
    /// </summary>
    internal static ScreenDefinition Detail(string kind) => kind is "sales" or "credit" ? SalesDetails : PurchasesDetails;
}
