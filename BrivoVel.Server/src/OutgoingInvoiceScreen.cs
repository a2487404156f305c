/*
 * Defines one fixed table of 47 ScreenColumn entries, held in a static array that is built before
 * Columns is first read. Each entry gets eight positional arguments: a key, a caption, a width, a
 * field name, a type string and three booleans. The class has no methods and keeps no other state.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Holds only data. Being static, it can't be instantiated, and being internal, Columns can be
/// reached only from this assembly. Readonly fixes just the array reference, so any code here can
/// still replace an entry, and every reader will see that change.
/// </summary>
internal static class OutgoingInvoiceScreen
{
    /// <summary>
    /// In each entry the first and fourth strings are the same key, and the type string is date,
    /// text, number or boolean. The width is 120 except CariKodu at 86, CariAdi at 231, BelgeId at
    /// 125 and DemirbasBelge at 115. The last boolean is true for the first 39 entries, Tarih to
    /// Imzalandi, and false for the final 8, BelgeId to DemirbasBelge. The other two booleans are
    /// true in every entry. DovizTuru and DovizTuruYazi share the caption Döviz Türü, so the
    /// captions are not unique, but the keys are.
    /// </summary>
    internal static readonly ScreenColumn[] Columns =
    [
        new("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
        new("No", "No", 120, "No", "text", true, true, true),
        new("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
        new("CariKodu", "Cari Hesap Kodu", 86, "CariKodu", "text", true, true, true),
        new("CariAdi", "Cari Hesap Adı", 231, "CariAdi", "text", true, true, true),
        new("Net", "Net Tutar", 120, "Net", "number", true, true, true),
        new("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
        new("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
        new("Aciklama", "Açıklama", 120, "Aciklama", "text", true, true, true),
        new("Efatura", "Efatura", 120, "Efatura", "boolean", true, true, true),
        new("EfaturaSenaryoText", "EfaturaSenaryoText", 120, "EfaturaSenaryoText", "text", true, true, true),
        new("Earsivfatura", "Earsivfatura", 120, "Earsivfatura", "boolean", true, true, true),
        new("EfaturaOdemeYazi", "Efatura Odeme Şekli", 120, "EfaturaOdemeYazi", "text", true, true, true),
        new("EarsivInternetSatis", "EarsivInternetSatis", 120, "EarsivInternetSatis", "boolean", true, true, true),
        new("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true, true),
        new("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true, true),
        new("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true, true),
        new("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true, true),
        new("DovizTuru", "Döviz Türü", 120, "DovizTuru", "number", true, true, true),
        new("DovizGenelToplam", "Dövizli Toplam", 120, "DovizGenelToplam", "number", true, true, true),
        new("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", true, true, true),
        new("Pesin", "Kapalı Fatura", 120, "Pesin", "boolean", true, true, true),
        new("Bolum", "Bölüm", 120, "Bolum", "text", true, true, true),
        new("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true, true),
        new("GenelIskTutar1", "Genel Isk Tutar1", 120, "GenelIskTutar1", "number", true, true, true),
        new("Banka", "Banka", 120, "Banka", "boolean", true, true, true),
        new("Personel", "Personel", 120, "Personel", "boolean", true, true, true),
        new("BankaKodu", "BankaKodu", 120, "BankaKodu", "text", true, true, true),
        new("BankaAdi", "BankaAdi", 120, "BankaAdi", "text", true, true, true),
        new("PersonelAdi", "PersonelAdi", 120, "PersonelAdi", "text", true, true, true),
        new("PersonelKodu", "PersonelKodu", 120, "PersonelKodu", "text", true, true, true),
        new("IrsaliyeYerineGecer", "Irsaliye Yerine Gecer", 120, "IrsaliyeYerineGecer", "boolean", true, true, true),
        new("TckNo", "TckNo", 120, "TckNo", "text", true, true, true),
        new("VergiNo", "VergiNo", 120, "VergiNo", "text", true, true, true),
        new("YazdirmaAlani", "YazdirmaAlani", 120, "YazdirmaAlani", "text", true, true, true),
        new("SonYazdiranKullanici", "SonYazdiranKullanici", 120, "SonYazdiranKullanici", "text", true, true, true),
        new("YazdirmaZamani", "YazdirmaZamani", 120, "YazdirmaZamani", "date", true, true, true),
        new("YazdirlimaSayisi", "YazdirlimaSayisi", 120, "YazdirlimaSayisi", "number", true, true, true),
        new("Imzalandi", "İmzalandı", 120, "Imzalandi", "boolean", true, true, true),
        new("BelgeId", "BelgeId", 125, "BelgeId", "number", true, true, false),
        new("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, false),
        new("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, false),
        new("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
        new("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
        new("Turu", "Tür Kodu", 120, "Turu", "number", true, true, false),
        new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "number", true, true, false),
        new("DemirbasBelge", "Demirbaş Belgesi", 115, "DemirbasBelge", "boolean", true, true, false)
    ];
}
