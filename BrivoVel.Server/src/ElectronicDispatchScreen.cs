/*
 * Defines three fixed tables of ScreenColumn entries as static fields; no methods read or change
 * them here. Each entry passes eight positional arguments: a key, a Turkish caption, an integer
 * (120 in most entries), the key again, a kind that is one of date, text, number or boolean, and
 * three flags. In every entry across all three tables the first and fourth arguments are the same
 * string. The first two flags are true everywhere. The last flag is false only in a trailing run
 * at the end of each table, so entries with it false are grouped after all entries with it true.
 */
namespace BrivoVel.Server;

using BrivoVel.Contracts;

/// <summary>
/// The class is static and holds no state besides the three arrays. The runtime runs their
/// initializers before the class's first use, so each array is built once and the same instance is
/// returned on every read.
/// </summary>
internal static class ElectronicDispatchScreen
{
    /// <summary>
    /// Twenty entries. Two are dates, two are numbers (TaxExclusiveAmount and PayableAmount), and
    /// the four booleans come last. Only Okundu and Kaydedildi, the final two, have the last flag
    /// false. Widths differ from 120 only for GonderenVkno (89), GonderenUnvani (199) and
    /// destinationUrn (144).
    /// </summary>
    internal static readonly ScreenColumn[] Incoming =
    {
        new("TarihSaat", "Gönderilme Saati", 120, "TarihSaat", "date", true, true, true),
        new("IssueDate", "İrsaliye Tarihi", 120, "IssueDate", "date", true, true, true),
        new("IrsaliyeNo", "Irsaliye No", 120, "IrsaliyeNo", "text", true, true, true),
        new("TypeCode", "İrsaliye Türü", 120, "TypeCode", "text", true, true, true),
        new("ProfileID", "Senaryo", 120, "ProfileID", "text", true, true, true),
        new("GonderenVkno", "Gönderen Vkno", 89, "GonderenVkno", "text", true, true, true),
        new("GonderenUnvani", "Gönderen Ünvani", 199, "GonderenUnvani", "text", true, true, true),
        new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "TaxExclusiveAmount", "number", true, true, true),
        new("PayableAmount", "Toplam", 120, "PayableAmount", "number", true, true, true),
        new("destinationUrn", "Gönderen Etiketi", 144, "destinationUrn", "text", true, true, true),
        new("UUID", "UuID", 120, "UUID", "text", true, true, true),
        new("CurrencyCode", "Döviz Tipi", 120, "CurrencyCode", "text", true, true, true),
        new("Aciklamalar", "İrsaliye Açıklaması", 120, "Aciklamalar", "text", true, true, true),
        new("AliciUnvani", "Alıcı Ünvanı", 120, "AliciUnvani", "text", true, true, true),
        new("YanitTuru", "Yanit Türü", 120, "YanitTuru", "text", true, true, true),
        new("YanitAciklamasi", "Yanıt Açıklaması", 120, "YanitAciklamasi", "text", true, true, true),
        new("Yazdirildi", "Yazdirildi", 120, "Yazdirildi", "boolean", true, true, true),
        new("HariciYollaIptalEdildi", "Harici Yolla Iptal Edildi", 120, "HariciYollaIptalEdildi", "boolean", true, true, true),
        new("Okundu", "Okundu", 120, "Okundu", "boolean", true, true, false),
        new("Kaydedildi", "Kaydedildi", 120, "Kaydedildi", "boolean", true, true, false),
    };

    /// <summary>
    /// Fifteen entries, with HataAldi and Iptal as the final two carrying the last flag false.
    /// Positions one to six and eight to eleven use the same keys, kinds and integers as Incoming.
    /// Some captions differ, such as "Fatura Tarihi" for IssueDate. At position seven AliciUnvani
    /// takes the 199 value that GonderenUnvani has in Incoming.
    /// </summary>
    internal static readonly ScreenColumn[] Outgoing =
    {
        new("TarihSaat", "Gönderilme Saati", 120, "TarihSaat", "date", true, true, true),
        new("IssueDate", "Fatura Tarihi", 120, "IssueDate", "date", true, true, true),
        new("IrsaliyeNo", "İrsaliye No", 120, "IrsaliyeNo", "text", true, true, true),
        new("TypeCode", "İrsaliye Türü", 120, "TypeCode", "text", true, true, true),
        new("ProfileID", "Senaryo", 120, "ProfileID", "text", true, true, true),
        new("GonderenVkno", "Gönderen Vkno", 89, "GonderenVkno", "text", true, true, true),
        new("AliciUnvani", "Alıcı Ünvani", 199, "AliciUnvani", "text", true, true, true),
        new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "TaxExclusiveAmount", "number", true, true, true),
        new("PayableAmount", "Toplam", 120, "PayableAmount", "number", true, true, true),
        new("destinationUrn", "Gönderen Etiketi", 144, "destinationUrn", "text", true, true, true),
        new("UUID", "UuID", 120, "UUID", "text", true, true, true),
        new("DurumYazi", "Durum Açıklaması", 120, "DurumYazi", "text", true, true, true),
        new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, true),
        new("HataAldi", "HataAldi", 120, "HataAldi", "boolean", true, true, false),
        new("Iptal", "Iptal", 120, "Iptal", "boolean", true, true, false),
    };

    /// <summary>
    /// Thirty-eight entries whose keys mostly differ from the other two tables. DurumKodu also
    /// appears in Outgoing, where its last flag is true; here it is false. The final six entries,
    /// Brut through DurumKodu, are the only ones with the last flag false. Banka, Personel and
    /// Eirsaliye are the three booleans. CariKodu (86) and CariAdi (231) are the only integers
    /// other than 120. DovizTuru and DovizTuruYazi share the caption "Döviz Türü", so only their
    /// keys tell them apart.
    /// </summary>
    internal static readonly ScreenColumn[] Send =
    {
        new("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
        new("No", "No", 120, "No", "text", true, true, true),
        new("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
        new("CariKodu", "Cari Hesap Kodu", 86, "CariKodu", "text", true, true, true),
        new("CariAdi", "Cari Hesap Adı", 231, "CariAdi", "text", true, true, true),
        new("Net", "Net Tutar", 120, "Net", "number", true, true, true),
        new("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
        new("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
        new("YazdirmaZamani", "YazdirmaZamani", 120, "YazdirmaZamani", "date", true, true, true),
        new("SonYazdiranKullanici", "SonYazdiranKullanici", 120, "SonYazdiranKullanici", "text", true, true, true),
        new("YazdirmaAlani", "Yazdirma Alanı", 120, "YazdirmaAlani", "text", true, true, true),
        new("YazdirlimaSayisi", "YazdirlimaSayisi", 120, "YazdirlimaSayisi", "text", true, true, true),
        new("Aciklama", "Açıklama", 120, "Aciklama", "text", true, true, true),
        new("Eirsaliye", "E-irsaliye", 120, "Eirsaliye", "boolean", true, true, true),
        new("EirsaliyeSenaryoText", "EirsaliyeSenaryoText", 120, "EirsaliyeSenaryoText", "text", true, true, true),
        new("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true, true),
        new("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true, true),
        new("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true, true),
        new("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true, true),
        new("DovizTuru", "Döviz Türü", 120, "DovizTuru", "text", true, true, true),
        new("DovizGenelToplam", "Dövizli Toplam", 120, "DovizGenelToplam", "number", true, true, true),
        new("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", true, true, true),
        new("Bolum", "Bölüm", 120, "Bolum", "text", true, true, true),
        new("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true, true),
        new("GenelIskTutar1", "Genel Isk Tutar1", 120, "GenelIskTutar1", "number", true, true, true),
        new("Banka", "Banka", 120, "Banka", "boolean", true, true, true),
        new("Personel", "Personel", 120, "Personel", "boolean", true, true, true),
        new("BankaKodu", "BankaKodu", 120, "BankaKodu", "text", true, true, true),
        new("EirsaliyeTipiText", "E-irsaliye Tipi Text", 120, "EirsaliyeTipiText", "text", true, true, true),
        new("BankaAdi", "BankaAdi", 120, "BankaAdi", "text", true, true, true),
        new("PersonelAdi", "PersonelAdi", 120, "PersonelAdi", "text", true, true, true),
        new("PersonelKodu", "PersonelKodu", 120, "PersonelKodu", "text", true, true, true),
        new("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, false),
        new("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, false),
        new("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
        new("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
        new("Turu", "Tür Kodu", 120, "Turu", "text", true, true, false),
        new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, false)
    };
}
