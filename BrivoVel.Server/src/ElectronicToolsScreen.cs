/*
 * Supplies the fixed display data for a family of screens, each chosen by a kind string: a heading
 * from ElectronicToolsTitles and a column layout from ElectronicToolsScreen. The two lookups are
 * independent pure switches keyed by the same string, keep no shared state, and can be called in
 * any order or repeatedly. Title answers most kinds from its own table and hands every other kind
 * to ElectronicToolsRules.Mode. Columns answers only the kinds it lists and returns an empty array
 * for anything else. A caller building one screen should pass the same kind to both so the heading
 * and the columns describe the same listing.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Heading lookup for the kind strings used by the column layouts below, plus any kind that
/// ElectronicToolsRules.Mode can resolve.
/// </summary>
internal static class ElectronicToolsTitles
{
    /// <summary>
    /// Matches kind by exact, case-sensitive string equality, so "credits" returns its fixed
    /// heading directly, while "Credits" or "credits " matches no arm and is sent to
    /// ElectronicToolsRules.Mode instead. A null kind also matches no constant pattern, so null is
    /// passed on to Mode, and whatever happens then depends entirely on Mode. "exemptions" has a
    /// heading here even though Columns gives it no layout.
    /// </summary>
    internal static string Title(string kind)
    {
        // The literal arms take precedence over the fallback, so adding a kind here replaces
        // whatever heading Mode would otherwise produce for it. The discard arm has to stay last,
        // because the compiler rejects arms that follow a pattern which already matches every
        // value.
        return kind switch
        {
            "test" => "E-Fatura - Earşiv Test",
            "credits" => "Toplam Kulalnım Ve Kontör Bilgisi",
            "exemptions" => "Kdv Muafiyet Kodları",
            "notes" => "E-Fatura Açıklama Eşleme",
            "references" => "E-Belge Özel Additional Document Referans Bağlantısı",
            "adisyon-outgoing" => "Giden E-Adisyonlar",
            "adisyon-send" => "E-Adisyon Gönder",
            "producer-outgoing" => "Giden E-Müstahsil Makbuzları",
            "producer-send" => "E-Müstahsil MakbuzuGönder",
            _ => ElectronicToolsRules.Mode(kind).Title
        };
    }
}

/// <summary>
/// Column layouts for the same kind strings that ElectronicToolsTitles handles. This class only
/// builds data and keeps no state between calls.
/// </summary>
internal static class ElectronicToolsScreen
{
    /// <summary>
    /// Every entry passes its key twice, once as the first argument and again as the fourth, and
    /// these two always hold the same string, for example "UUID" and "UUID". The fifth argument is
    /// always one of four type strings: "text", "boolean", "date" or "number". The two booleans
    /// after it are true in every entry. The last boolean is false only in a block of entries
    /// placed at the end of each non-empty list, such as the single "ID" in notes or the seven
    /// entries from "Id" to "DurumKodu" in both send lists. Each call that reaches a non-empty arm
    /// allocates a new array and new ScreenColumn instances.
    /// </summary>
    internal static ScreenColumn[] Columns(string kind)
    {
        // "test" and "credits" return empty layouts explicitly. Any unlisted kind, including
        // "exemptions", a different casing or null, falls through to the discard arm and also
        // returns empty, so an empty array does not tell the caller whether the kind is known. The
        // two outgoing lists hold the same 16 entries in the same order. Both send lists open with
        // the boolean "Gonderilecek" column and end with the same seven-entry trailing block.
        // Between those, adisyon-send adds the opening, closing, table and person-count fields for
        // 31 entries in total. producer-send drops those fields and adds the e-irsaliye, bank and
        // staff fields for 36 entries in total. Labels are not unique: in both send lists
        // "DovizTuru" and "DovizTuruYazi" share the label "Döviz Türü". The keys themselves stay
        // distinct within each list.
        return kind switch
        {
            "test" => [],
            "credits" => [],
            "notes" =>
            [
                new ScreenColumn("OzelKod", "OzelKod", 137, "OzelKod", "text", true, true, true),
                new ScreenColumn("EfaturaAciklama", "EfaturaAciklama", 203, "EfaturaAciklama", "text", true, true, true),
                new ScreenColumn("EirsaliyeAciklama", "EirsaliyeAciklama", 207, "EirsaliyeAciklama", "text", true, true, true),
                new ScreenColumn("ID", "ID", 120, "ID", "text", true, true, false)
            ],
            "references" =>
            [
                new ScreenColumn("Aktif", "Aktif", 55, "Aktif", "boolean", true, true, true),
                new ScreenColumn("IDStr", "ID", 160, "IDStr", "text", true, true, true),
                new ScreenColumn("DocumentTypeCode", "Belge Tip Kodu", 150, "DocumentTypeCode", "text", true, true, true),
                new ScreenColumn("DocumentType", "Belge Tipi", 120, "DocumentType", "text", true, true, true),
                new ScreenColumn("DocumentDescription", "Belge Açıklaması", 180, "DocumentDescription", "text", true, true, true),
                new ScreenColumn("TarihGuncel", "Tarih Güncel", 90, "TarihGuncel", "boolean", true, true, true),
                new ScreenColumn("SabitIssueDate", "Sabit Tarih", 110, "SabitIssueDate", "date", true, true, true),
                new ScreenColumn("UygulanacakCariId", "Cari", 240, "UygulanacakCariId", "text", true, true, true),
                new ScreenColumn("Id", "Id", 120, "Id", "text", true, true, false)
            ],
            "adisyon-outgoing" =>
            [
                new("TarihSaat", "Gönderilme Saati", 120, "TarihSaat", "date", true, true, true),
                new("IssueDate", "Makbuz Tarihi", 120, "IssueDate", "date", true, true, true),
                new("No", "Makbuz No", 120, "No", "text", true, true, true),
                new("TypeCode", "Makbuz Türü", 120, "TypeCode", "text", true, true, true),
                new("ProfileID", "Senaryo", 120, "ProfileID", "text", true, true, true),
                new("GonderenVkno", "Gönderen Vkno", 89, "GonderenVkno", "text", true, true, true),
                new("AliciUnvani", "Alıcı Ünvani", 199, "AliciUnvani", "text", true, true, true),
                new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "TaxExclusiveAmount", "number", true, true, true),
                new("PayableAmount", "Makbuz Toplamı", 120, "PayableAmount", "number", true, true, true),
                new("UUID", "UuID", 120, "UUID", "text", true, true, true),
                new("DurumYazi", "Durum Açıklaması", 120, "DurumYazi", "text", true, true, true),
                new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, true),
                new("Iptal", "Iptal Edildi", 120, "Iptal", "boolean", true, true, true),
                new("EmailAdresi", "EmailAdresi", 120, "EmailAdresi", "text", true, true, true),
                new("YenidenMailGonderildi", "TekrarMailGonderildi", 120, "YenidenMailGonderildi", "text", true, true, true),
                new("HataAldi", "HataAldi", 120, "HataAldi", "boolean", true, true, false)
            ],
            "adisyon-send" =>
            [
                new ScreenColumn("Gonderilecek", "Seç", 31, "Gonderilecek", "boolean", true, true, true),
                new("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
                new("No", "No", 120, "No", "text", true, true, true),
                new("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
                new("AcilisZaman", "Adisyon Acilis Zaman", 120, "AcilisZaman", "date", true, true, true),
                new("KapanisZaman", "Adisyon Kapanis Zaman", 120, "KapanisZaman", "date", true, true, true),
                new("MasaAdi", "MasaAdi", 120, "MasaAdi", "text", true, true, true),
                new("CariKodu", "Cari Hesap Kodu", 86, "CariKodu", "text", true, true, true),
                new("CariAdi", "Cari Hesap Adı", 231, "CariAdi", "text", true, true, true),
                new("Net", "Net Tutar", 120, "Net", "number", true, true, true),
                new("KisiSayisi", "KisiSayisi", 120, "KisiSayisi", "text", true, true, true),
                new("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
                new("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
                new("Aciklama", "Açıklama", 120, "Aciklama", "text", true, true, true),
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
                new("Id", "Id", 125, "Id", "text", true, true, false),
                new("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, false),
                new("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, false),
                new("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
                new("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
                new("Turu", "Tür Kodu", 120, "Turu", "text", true, true, false),
                new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, false)
            ],
            "producer-outgoing" =>
            [
                new("TarihSaat", "Gönderilme Saati", 120, "TarihSaat", "date", true, true, true),
                new("IssueDate", "Makbuz Tarihi", 120, "IssueDate", "date", true, true, true),
                new("No", "Makbuz No", 120, "No", "text", true, true, true),
                new("TypeCode", "Makbuz Türü", 120, "TypeCode", "text", true, true, true),
                new("ProfileID", "Senaryo", 120, "ProfileID", "text", true, true, true),
                new("GonderenVkno", "Gönderen Vkno", 89, "GonderenVkno", "text", true, true, true),
                new("AliciUnvani", "Alıcı Ünvani", 199, "AliciUnvani", "text", true, true, true),
                new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "TaxExclusiveAmount", "number", true, true, true),
                new("PayableAmount", "Makbuz Toplamı", 120, "PayableAmount", "number", true, true, true),
                new("UUID", "UuID", 120, "UUID", "text", true, true, true),
                new("DurumYazi", "Durum Açıklaması", 120, "DurumYazi", "text", true, true, true),
                new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, true),
                new("Iptal", "Iptal Edildi", 120, "Iptal", "boolean", true, true, true),
                new("EmailAdresi", "EmailAdresi", 120, "EmailAdresi", "text", true, true, true),
                new("YenidenMailGonderildi", "TekrarMailGonderildi", 120, "YenidenMailGonderildi", "text", true, true, true),
                new("HataAldi", "HataAldi", 120, "HataAldi", "boolean", true, true, false)
            ],
            "producer-send" =>
            [
                new ScreenColumn("Gonderilecek", "Seç", 31, "Gonderilecek", "boolean", true, true, true),
                new("Tarih", "Tarih", 120, "Tarih", "date", true, true, true),
                new("No", "No", 120, "No", "text", true, true, true),
                new("TurAdi", "Türü", 120, "TurAdi", "text", true, true, true),
                new("CariKodu", "Cari Hesap Kodu", 86, "CariKodu", "text", true, true, true),
                new("CariAdi", "Cari Hesap Adı", 231, "CariAdi", "text", true, true, true),
                new("Net", "Net Tutar", 120, "Net", "number", true, true, true),
                new("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true, true),
                new("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true, true),
                new("Aciklama", "Açıklama", 120, "Aciklama", "text", true, true, true),
                new("Eirsaliye", "E-irsaliye", 120, "Eirsaliye", "text", true, true, true),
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
                new("Banka", "Banka", 120, "Banka", "text", true, true, true),
                new("Personel", "Personel", 120, "Personel", "text", true, true, true),
                new("BankaKodu", "BankaKodu", 120, "BankaKodu", "text", true, true, true),
                new("EirsaliyeTipiText", "E-irsaliye Tipi Text", 120, "EirsaliyeTipiText", "text", true, true, true),
                new("BankaAdi", "BankaAdi", 120, "BankaAdi", "text", true, true, true),
                new("PersonelAdi", "PersonelAdi", 120, "PersonelAdi", "text", true, true, true),
                new("PersonelKodu", "PersonelKodu", 120, "PersonelKodu", "text", true, true, true),
                new("Id", "Id", 125, "Id", "text", true, true, false),
                new("Brut", "Brüt Tutar", 120, "Brut", "number", true, true, false),
                new("Isk", "İsk Tutarı", 120, "Isk", "number", true, true, false),
                new("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
                new("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
                new("Turu", "Tür Kodu", 120, "Turu", "text", true, true, false),
                new("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true, false)
            ],
            _ => []
        };
    }
}
