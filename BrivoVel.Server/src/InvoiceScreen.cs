/*
 * Holds fixed column layouts for the sales and purchase invoice screens and returns them by a kind
 * string. Four static definitions are built once, when the class is first used: a list layout for
 * each kind and a line-level detail layout for each kind. Get returns a list layout and rejects
 * anything other than the exact strings "sales" and "purchases". Detail returns a line layout
 * using a single equality test on "sales". Each definition pairs a dashed name, a Turkish title
 * and an /api/invoices path with an ordered set of ScreenColumn entries. Nothing here reads or
 * changes state after initialization.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Static and internal, so all code in this assembly shares one copy of each definition. The
/// readonly modifier below only stops the fields from being reassigned. The four fields are filled
/// by the static initializer before Get or Detail can read them, so the methods always see built
/// values even though the methods come first in the file.
/// </summary>
internal static class InvoiceScreen
{
    /// <summary>
    /// Maps a kind to its list layout. Matching against constant string patterns is ordinal and
    /// case-sensitive, so "sales" resolves to Sales, but "Sales" or " sales" falls through to the
    /// exception. A null kind matches neither constant and reaches the discard arm, so the caller
    /// gets an ArgumentException rather than a null result. The exception message is Turkish and
    /// carries no parameter name.
    /// </summary>
    internal static ScreenDefinition Get(string kind)
    {
        // Each arm returns a field that already exists, so repeated calls for the same kind
        // construct nothing. Adding a new kind takes three steps: add a field, add an arm here,
        // and add a matching branch in Detail. Detail does not use this switch.
        return kind switch
        {
            "sales" => Sales,
            "purchases" => Purchases,
            _ => throw new ArgumentException("Fatura ekranı geçersiz.")
        };
    }

    /// <summary>
    /// Maps a kind to its line-level layout without validating it. Only the exact string "sales"
    /// selects SalesDetails. Every other value selects PurchasesDetails, including "purchases", a
    /// misspelling, different casing, or null. A caller that needs unknown kinds rejected can call
    /// Get with the same value first, because Get throws for anything but the two known strings.
    /// </summary>
    internal static ScreenDefinition Detail(string kind)
    {
        // String == is an ordinal comparison. For example, Detail("sales") returns SalesDetails,
        // while Detail("SALES") compares unequal and returns PurchasesDetails.
        return kind == "sales" ? SalesDetails : PurchasesDetails;
    }

    /// <summary>
    /// List layout for sales invoices, returned by Get("sales"). Each ScreenColumn receives a first
    /// string, a Turkish header, a width, a fourth string, and a type tag ("boolean", "date",
    /// "text" or "number"), followed by two true flags. For most rows the first and fourth strings
    /// match. The two exceptions are EfaturaDurumKodu__2 and EfaturaDurumYazi__2: their suffix
    /// keeps the first string apart from the earlier EfaturaDurumKodu and EfaturaDurumYazi rows,
    /// while the fourth string repeats them, so each of those fields appears twice under different
    /// headers. The last five rows (BelgeId, Masraf, EkKdv, DovizTuru, KalemSayisi) add an eighth
    /// argument, false, that the other rows leave out. Header text can repeat: DovizTuru and
    /// DovizTuruYazi are both labelled "Döviz Türü".
    /// </summary>
    internal static readonly ScreenDefinition Sales = new(
        "invoices-sales",
        "Satış Faturaları",
        "/api/invoices/sales",
       [
            new ScreenColumn("Durumu", "Durum", 45, "Durumu", "boolean", true, true),
            new ScreenColumn("Muhasebelesti", "Muh.", 35, "Muhasebelesti", "boolean", true, true),
            new ScreenColumn("DisTicaret", "D.T.", 31, "DisTicaret", "boolean", true, true),
            new ScreenColumn("GizliBelge", "G.B", 31, "GizliBelge", "boolean", true, true),
            new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", true, true),
            new ScreenColumn("No", "No", 120, "No", "text", true, true),
            new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text", true, true),
            new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text", true, true),
            new ScreenColumn("CariAdi", "Cari Hesap Adı", 197, "CariAdi", "text", true, true),
            new ScreenColumn("Net", "Net Tutar", 120, "Net", "number", true, true),
            new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true),
            new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true),
            new ScreenColumn("Aciklama", "Açıklama", 108, "Aciklama", "text", true, true),
            new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true),
            new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", true, true),
            new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true),
            new ScreenColumn("IlkProjeKodu", "İlk Proje Kodu", 110, "IlkProjeKodu", "text", true, true),
            new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number", true, true),
            new ScreenColumn("IlkProjeAdi", "İlk Proje Adı", 130, "IlkProjeAdi", "text", true, true),
            new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number", true, true),
            new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number", true, true),
            new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 120, "CariAdi2", "text", true, true),
            new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true),
            new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true),
            new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true),
            new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", true, true),
            new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number", true, true),
            new ScreenColumn("Pesin", "Kapalı Fatura", 120, "Pesin", "boolean", true, true),
            new ScreenColumn("Sube", "Şube", 120, "Sube", "text", true, true),
            new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text", true, true),
            new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true),
            new ScreenColumn("GenelIsk1", "Genel Isk1", 120, "GenelIsk1", "number", true, true),
            new ScreenColumn("GenelIskTutar1", "Genel Isk Tutar1", 89, "GenelIskTutar1", "number", true, true),
            new ScreenColumn("Banka", "Banka", 120, "Banka", "boolean", true, true),
            new ScreenColumn("Personel", "Personel", 120, "Personel", "boolean", true, true),
            new ScreenColumn("BankaKodu", "BankaKodu", 120, "BankaKodu", "text", true, true),
            new ScreenColumn("BankaAdi", "BankaAdi", 120, "BankaAdi", "text", true, true),
            new ScreenColumn("PersonelAdi", "PersonelAdi", 120, "PersonelAdi", "text", true, true),
            new ScreenColumn("PersonelKodu", "PersonelKodu", 120, "PersonelKodu", "text", true, true),
            new ScreenColumn("Efatura", "Efatura", 120, "Efatura", "boolean", true, true),
            new ScreenColumn("Earsivfatura", "Earsivfatura", 120, "Earsivfatura", "boolean", true, true),
            new ScreenColumn("GibeGonderildi", "GİB’e Gönderildi", 81, "GibeGonderildi", "boolean", true, true),
            new ScreenColumn("EfaturaDurumKodu", "Efatura Durum Kodu", 107, "EfaturaDurumKodu", "text", true, true),
            new ScreenColumn("EfaturaDurumYazi", "Efatura Durum Yazı", 102, "EfaturaDurumYazi", "text", true, true),
            new ScreenColumn("Yazdirildi", "Yazdirildi", 120, "Yazdirildi", "boolean", true, true),
            new ScreenColumn("YazdirmaZamani", "Yazdirma Zamani", 90, "YazdirmaZamani", "date", true, true),
            new ScreenColumn("YazdirlimaSayisi", "Yazdirlima Sayisi", 87, "YazdirlimaSayisi", "text", true, true),
            new ScreenColumn("OdemeIban", "Odeme Iban", 120, "OdemeIban", "text", true, true),
            new ScreenColumn("OdemeNotu", "Odeme Notu", 120, "OdemeNotu", "text", true, true),
            new ScreenColumn("TuccarPlasiyerFaturasi", "Tuccar Satış Tems(Plasiyer) Faturası(Cari Stok Etkisiz Fatura)", 120, "TuccarPlasiyerFaturasi", "boolean", true, true),
            new ScreenColumn("DovizliNavlunTutari", "Dovizli Navlun Tutarı", 120, "DovizliNavlunTutari", "number", true, true),
            new ScreenColumn("DovizliSigortaTutari", "Dovizli Sigorta Tutarı", 120, "DovizliSigortaTutari", "number", true, true),
            new ScreenColumn("OdemePlanlandi", "Odeme Planlandı", 120, "OdemePlanlandi", "boolean", true, true),
            new ScreenColumn("OdemePlanlananTarih", "Odeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", true, true),
            new ScreenColumn("VergiNo", "Vergi No", 120, "VergiNo", "text", true, true),
            new ScreenColumn("TckNo", "TckNo", 120, "TckNo", "text", true, true),
            new ScreenColumn("VergiDaire", "Vergi Dairesi", 120, "VergiDaire", "text", true, true),
            new ScreenColumn("Maliyet", "Maliyet", 120, "Maliyet", "number", true, true),
            new ScreenColumn("KarZarar", "K/Z Tutar", 120, "KarZarar", "number", true, true),
            new ScreenColumn("IrsaliyeYerineGecer", "İrsaliye Yerine Gecer", 120, "IrsaliyeYerineGecer", "boolean", true, true),
            new ScreenColumn("TuccarPlasiyerFaturasiCariEtkisiz", "Tuccar Satış Tems(Plasiyer) Faturasi Cari Etkisiz Stok Etkili", 120, "TuccarPlasiyerFaturasiCariEtkisiz", "boolean", true, true),
            new ScreenColumn("YuvarlamaTutari", "Yuvarlama Tutarı", 120, "YuvarlamaTutari", "number", true, true),
            new ScreenColumn("TasiyiciAdi", "Tasiyici Firma Adi", 120, "TasiyiciAdi", "text", true, true),
            new ScreenColumn("SoforAdi", "Taşıyıcı Şöför Adı", 120, "SoforAdi", "text", true, true),
            new ScreenColumn("TuccarPlasiyerFaturasiStokEtkisiz", "TuccarSatış Tems(Plasiyer)FaturasiStokEtkisiz", 120, "TuccarPlasiyerFaturasiStokEtkisiz", "boolean", true, true),
            new ScreenColumn("TasiyiciPlaka", "Tasiyici Plaka", 120, "TasiyiciPlaka", "text", true, true),
            new ScreenColumn("PerakendeCariAdi", "Serbest Cari Adı", 120, "PerakendeCariAdi", "text", true, true),
            new ScreenColumn("PerakendeSahisAdi", "Serbest Şahıs Adı", 120, "PerakendeSahisAdi", "text", true, true),
            new ScreenColumn("PerakendeSahisSoyadi", "Serbest Şahıs Soyadı", 120, "PerakendeSahisSoyadi", "text", true, true),
            new ScreenColumn("PerakendeCariVknoTck", "Serbest Vkno TckNo", 120, "PerakendeCariVknoTck", "text", true, true),
            new ScreenColumn("PerakendeCariAdres", "Serbest Cari Adres", 120, "PerakendeCariAdres", "text", true, true),
            new ScreenColumn("PerakendeCariIl", "Serbest Cari İl", 120, "PerakendeCariIl", "text", true, true),
            new ScreenColumn("PerakendeCariIlce", "Serbest Cari İlçe", 120, "PerakendeCariIlce", "text", true, true),
            new ScreenColumn("Vade", "Vade", 120, "Vade", "date", true, true),
            new ScreenColumn("YuklemeEmriNo", "YuklemeEmriNo", 120, "YuklemeEmriNo", "text", true, true),
            new ScreenColumn("YuklemeEmriAdi", "YuklemeEmriAdı", 120, "YuklemeEmriAdi", "text", true, true),
            new ScreenColumn("YuklendiDurumu", "Yüklendi Durumu", 120, "YuklendiDurumu", "text", true, true),
            new ScreenColumn("YukleyenAdiSoyadi", "Yükleyen Adı Soyadı", 120, "YukleyenAdiSoyadi", "text", true, true),
            new ScreenColumn("YuklemeTarihi", "Yükleme Tarihi", 120, "YuklemeTarihi", "date", true, true),
            new ScreenColumn("KontrolEdildi", "Kontrol Edildi", 120, "KontrolEdildi", "boolean", true, true),
            new ScreenColumn("KontrolEden", "Kontrol Eden", 120, "KontrolEden", "text", true, true),
            new ScreenColumn("KontrolTarihi", "Kontrol Tarihi", 120, "KontrolTarihi", "date", true, true),
            new ScreenColumn("Arsivlendi", "Arsivlendi", 120, "Arsivlendi", "boolean", true, true),
            new ScreenColumn("EbelgeTamamlandi", "E-Belge Tamamlandi", 120, "EbelgeTamamlandi", "boolean", true, true),
            new ScreenColumn("Arsivleyen", "Arsivleyen", 120, "Arsivleyen", "text", true, true),
            new ScreenColumn("EfaturaDurumKodu__2", "E-Belge Durum Kodu", 120, "EfaturaDurumKodu", "text", true, true),
            new ScreenColumn("ArsivlenmeZamani", "Arsivlenme Zamani", 120, "ArsivlenmeZamani", "date", true, true),
            new ScreenColumn("EfaturaDurumYazi__2", "E-Belge Durum", 120, "EfaturaDurumYazi", "text", true, true),
            new ScreenColumn("YetkiKodu", "YetkiKodu", 120, "YetkiKodu", "text", true, true),
            new ScreenColumn("ResmiCariAdi", "Resmi Cari Hesap Adı", 120, "ResmiCariAdi", "text", true, true),
            new ScreenColumn("YazdirmaAlani", "Yazdirma Alani", 120, "YazdirmaAlani", "text", true, true),
            new ScreenColumn("SonYazdiranKullanici", "Son Yazdiran Kullanici", 120, "SonYazdiranKullanici", "text", true, true),
            new ScreenColumn("AmbarKodu", "Ambar Kodu", 120, "AmbarKodu", "text", true, true),
            new ScreenColumn("AmbarAdi", "Ambar", 120, "AmbarAdi", "text", true, true),
            new ScreenColumn("DbsBaglantiBilgisi", "DbsBaglantiBilgisi", 120, "DbsBaglantiBilgisi", "text", true, true),
            new ScreenColumn("IptalNedeni", "İptal Nedeni", 200, "IptalNedeni", "text", true, true),
            new ScreenColumn("IptalEden", "İptal Eden", 120, "IptalEden", "text", true, true),
            new ScreenColumn("Odendi", "Ödendi", 120, "Odendi", "boolean", true, true),
            new ScreenColumn("OdenmeZamani", "Ödenme Zamanı", 120, "OdenmeZamani", "date", true, true),
            new ScreenColumn("OdendiYapan", "Ödendi Yapan", 120, "OdendiYapan", "text", true, true),
            new ScreenColumn("LeasingliSatis", "Leasing Satış", 90, "LeasingliSatis", "boolean", true, true),
            new ScreenColumn("LeasingAlanCari", "Leasing Alan Cari", 180, "LeasingAlanCari", "text", true, true),
            new ScreenColumn("BayiAdi", "Bayi", 140, "BayiAdi", "text", true, true),
            new ScreenColumn("BelgeId", "BelgeId", 125, "BelgeId", "number", true, true, false),
            new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
            new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
            new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "text", true, true, false),
            new ScreenColumn("KalemSayisi", "Kalem Sayısı", 120, "KalemSayisi", "number", true, true, false),
        ]);

    /// <summary>
    /// Line-level layout returned by Detail("sales"). It reuses the title and the
    /// /api/invoices/sales path of Sales, so only the dashed name "invoices-salesDetails" tells the
    /// two definitions apart. It has sixteen columns: material code and name, quantity, unit, unit
    /// price, the Brut/Net/Kdv/GenelTutar amounts, a description, and Isk1 through Isk6. None of
    /// them passes the eighth argument. Some fourth strings, such as Brut, Net, Kdv and Aciklama,
    /// also occur in Sales but get different headers here; for example, Brut is headed "Brüt Tutar"
    /// in Sales and "Brut" here.
    /// </summary>
    internal static readonly ScreenDefinition SalesDetails = new(
        "invoices-salesDetails",
        "Satış Faturaları",
        "/api/invoices/sales",
        [
            new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text", true, true),
            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text", true, true),
            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number", true, true),
            new ScreenColumn("Brm", "Brm", 120, "Brm", "text", true, true),
            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number", true, true),
            new ScreenColumn("Brut", "Brut", 120, "Brut", "number", true, true),
            new ScreenColumn("Net", "Net", 120, "Net", "number", true, true),
            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number", true, true),
            new ScreenColumn("GenelTutar", "GenelTutar", 120, "GenelTutar", "number", true, true),
            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text", true, true),
            new ScreenColumn("Isk1", "Isk1", 120, "Isk1", "number", true, true),
            new ScreenColumn("Isk2", "Isk2", 120, "Isk2", "number", true, true),
            new ScreenColumn("Isk3", "Isk3", 120, "Isk3", "number", true, true),
            new ScreenColumn("Isk4", "Isk4", 120, "Isk4", "number", true, true),
            new ScreenColumn("Isk5", "Isk5", 120, "Isk5", "number", true, true),
            new ScreenColumn("Isk6", "Isk6", 120, "Isk6", "number", true, true),
        ]);

    /// <summary>
    /// List layout for purchase invoices, returned by Get("purchases"). It follows the same
    /// ScreenColumn shape as Sales but is a separate literal, so no column object is shared and any
    /// change meant for both lists must be made in each. Purchases adds BlokeDurumu, IhracatNo and
    /// IthalatNo. It leaves out several Sales columns, including Sube, GenelIsk1, Maliyet,
    /// KarZarar, the EfaturaDurum, Leasing, YuklemeEmri and TuccarPlasiyer columns. DovizTuru is an
    /// ordinary row here, whereas Sales places it among the rows that pass false as an eighth
    /// argument. Here that trailing group holds four rows: BelgeId, Masraf, EkKdv and KalemSayisi.
    /// </summary>
    internal static readonly ScreenDefinition Purchases = new(
        "invoices-purchases",
        "Alım Faturaları",
        "/api/invoices/purchases",
       [
            new ScreenColumn("Durumu", "Durum", 48, "Durumu", "boolean", true, true),
            new ScreenColumn("Muhasebelesti", "Muh.", 34, "Muhasebelesti", "boolean", true, true),
            new ScreenColumn("DisTicaret", "D.T", 31, "DisTicaret", "boolean", true, true),
            new ScreenColumn("GizliBelge", "G.B.", 31, "GizliBelge", "boolean", true, true),
            new ScreenColumn("GibeGonderildi", "GİB’e Gönderildi", 81, "GibeGonderildi", "boolean", true, true),
            new ScreenColumn("BlokeDurumu", "Bloke Durumu", 130, "BlokeDurumu", "text", true, true),
            new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date", true, true),
            new ScreenColumn("No", "No", 120, "No", "text", true, true),
            new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text", true, true),
            new ScreenColumn("CariAdi", "Cari Hesap Adı", 287, "CariAdi", "text", true, true),
            new ScreenColumn("Net", "Net Tutar", 120, "Net", "number", true, true),
            new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number", true, true),
            new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number", true, true),
            new ScreenColumn("Aciklama", "Açıklama", 164, "Aciklama", "text", true, true),
            new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text", true, true),
            new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text", true, true),
            new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text", true, true),
            new ScreenColumn("IlkProjeKodu", "İlk Proje Kodu", 110, "IlkProjeKodu", "text", true, true),
            new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number", true, true),
            new ScreenColumn("IlkProjeAdi", "İlk Proje Adı", 130, "IlkProjeAdi", "text", true, true),
            new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number", true, true),
            new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text", true, true),
            new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 120, "CariAdi2", "text", true, true),
            new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number", true, true),
            new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text", true, true),
            new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text", true, true),
            new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number", true, true),
            new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "text", true, true),
            new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number", true, true),
            new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text", true, true),
            new ScreenColumn("Pesin", "Kapalı Fatura", 120, "Pesin", "boolean", true, true),
            new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text", true, true),
            new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text", true, true),
            new ScreenColumn("GenelIskTutar1", "Genel Isk Tutar1", 89, "GenelIskTutar1", "number", true, true),
            new ScreenColumn("Banka", "Banka", 120, "Banka", "boolean", true, true),
            new ScreenColumn("Personel", "Personel", 120, "Personel", "boolean", true, true),
            new ScreenColumn("BankaKodu", "BankaKodu", 120, "BankaKodu", "text", true, true),
            new ScreenColumn("BankaAdi", "BankaAdi", 120, "BankaAdi", "text", true, true),
            new ScreenColumn("PersonelAdi", "PersonelAdi", 120, "PersonelAdi", "text", true, true),
            new ScreenColumn("PersonelKodu", "PersonelKodu", 120, "PersonelKodu", "text", true, true),
            new ScreenColumn("Efatura", "Efatura", 120, "Efatura", "boolean", true, true),
            new ScreenColumn("Earsivfatura", "Earsivfatura", 120, "Earsivfatura", "boolean", true, true),
            new ScreenColumn("Yazdirildi", "Yazdırıldı", 120, "Yazdirildi", "boolean", true, true),
            new ScreenColumn("YazdirmaZamani", "Yazdirma Zamanı", 90, "YazdirmaZamani", "date", true, true),
            new ScreenColumn("YazdirlimaSayisi", "Yazdirlima Sayisi", 87, "YazdirlimaSayisi", "text", true, true),
            new ScreenColumn("OdemeIban", "Odeme Iban", 120, "OdemeIban", "text", true, true),
            new ScreenColumn("OdemeNotu", "Odeme Notu", 120, "OdemeNotu", "text", true, true),
            new ScreenColumn("DovizliNavlunTutari", "Dovizli Navlun Tutari", 120, "DovizliNavlunTutari", "number", true, true),
            new ScreenColumn("DovizliSigortaTutari", "Dovizli Sigorta Tutari", 120, "DovizliSigortaTutari", "number", true, true),
            new ScreenColumn("OdemePlanlandi", "Odeme Planlandı", 120, "OdemePlanlandi", "boolean", true, true),
            new ScreenColumn("OdemePlanlananTarih", "Odeme Planlanan Tarih", 120, "OdemePlanlananTarih", "date", true, true),
            new ScreenColumn("VergiNo", "VergiNo", 120, "VergiNo", "text", true, true),
            new ScreenColumn("VergiDaire", "VergiDaire", 120, "VergiDaire", "text", true, true),
            new ScreenColumn("TckNo", "TckNo", 120, "TckNo", "text", true, true),
            new ScreenColumn("IrsaliyeYerineGecer", "İrsaliye Yerine Gecer", 120, "IrsaliyeYerineGecer", "boolean", true, true),
            new ScreenColumn("YuvarlamaTutari", "Yuvarlama Tutarı", 120, "YuvarlamaTutari", "number", true, true),
            new ScreenColumn("TasiyiciAdi", "Tasiyici Firma Adi", 120, "TasiyiciAdi", "text", true, true),
            new ScreenColumn("TasiyiciPlaka", "Tasiyici Plaka", 120, "TasiyiciPlaka", "text", true, true),
            new ScreenColumn("SoforAdi", "Taşıyıcı Şöför Adı", 120, "SoforAdi", "text", true, true),
            new ScreenColumn("PerakendeCariAdi", "Serbest Cari Adı", 120, "PerakendeCariAdi", "text", true, true),
            new ScreenColumn("PerakendeSahisAdi", "Serbest Şahıs Adı", 120, "PerakendeSahisAdi", "text", true, true),
            new ScreenColumn("PerakendeSahisSoyadi", "Serbest Şahıs Soyadı", 120, "PerakendeSahisSoyadi", "text", true, true),
            new ScreenColumn("PerakendeCariVknoTck", "Serbest Vkno TckNo", 120, "PerakendeCariVknoTck", "text", true, true),
            new ScreenColumn("PerakendeCariAdres", "Serbest Cari Adres", 120, "PerakendeCariAdres", "text", true, true),
            new ScreenColumn("PerakendeCariIl", "Serbest Cari İl", 120, "PerakendeCariIl", "text", true, true),
            new ScreenColumn("PerakendeCariIlce", "Serbest Cari İlçe", 120, "PerakendeCariIlce", "text", true, true),
            new ScreenColumn("Vade", "Vade", 120, "Vade", "date", true, true),
            new ScreenColumn("Arsivlendi", "Arşivlendi", 120, "Arsivlendi", "boolean", true, true),
            new ScreenColumn("Arsivleyen", "Arsivleyen", 120, "Arsivleyen", "text", true, true),
            new ScreenColumn("ArsivlenmeZamani", "ArsivlenmeZamani", 120, "ArsivlenmeZamani", "date", true, true),
            new ScreenColumn("EbelgeTamamlandi", "E-Belge Tamamlandi", 120, "EbelgeTamamlandi", "boolean", true, true),
            new ScreenColumn("KontrolEdildi", "Kontrol Edildi", 120, "KontrolEdildi", "boolean", true, true),
            new ScreenColumn("KontrolEden", "Kontrol Eden", 120, "KontrolEden", "text", true, true),
            new ScreenColumn("KontrolTarihi", "Kontrol Tarihi", 120, "KontrolTarihi", "date", true, true),
            new ScreenColumn("YetkiKodu", "YetkiKodu", 120, "YetkiKodu", "text", true, true),
            new ScreenColumn("ResmiCariAdi", "Resmi Cari Hesap Adı", 120, "ResmiCariAdi", "text", true, true),
            new ScreenColumn("YazdirmaAlani", "Yazdirma Alani", 120, "YazdirmaAlani", "text", true, true),
            new ScreenColumn("SonYazdiranKullanici", "Son Yazdiran Kullanici", 120, "SonYazdiranKullanici", "text", true, true),
            new ScreenColumn("AmbarKodu", "Ambar Kodu", 120, "AmbarKodu", "text", true, true),
            new ScreenColumn("AmbarAdi", "Ambar", 120, "AmbarAdi", "text", true, true),
            new ScreenColumn("DbsBaglantiBilgisi", "DbsBaglantiBilgisi", 120, "DbsBaglantiBilgisi", "text", true, true),
            new ScreenColumn("IhracatNo", "İhracat Fiş No", 120, "IhracatNo", "text", true, true),
            new ScreenColumn("IthalatNo", "İthalat Fiş No", 120, "IthalatNo", "text", true, true),
            new ScreenColumn("IptalNedeni", "İptal Nedeni", 200, "IptalNedeni", "text", true, true),
            new ScreenColumn("IptalEden", "İptal Eden", 120, "IptalEden", "text", true, true),
            new ScreenColumn("Odendi", "Ödendi", 120, "Odendi", "boolean", true, true),
            new ScreenColumn("OdenmeZamani", "Ödenme Zamanı", 120, "OdenmeZamani", "date", true, true),
            new ScreenColumn("OdendiYapan", "Ödendi Yapan", 120, "OdendiYapan", "text", true, true),
            new ScreenColumn("BayiAdi", "Bayi", 140, "BayiAdi", "text", true, true),
            new ScreenColumn("BelgeId", "BelgeId", 125, "BelgeId", "number", true, true, false),
            new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
            new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
            new ScreenColumn("KalemSayisi", "Kalem Sayısı", 120, "KalemSayisi", "number", true, true, false),
        ]);

    /// <summary>
    /// Line-level layout returned by every Detail call whose kind is not exactly "sales". It shares
    /// its title and /api/invoices/purchases path with Purchases and differs only in its dashed
    /// name. Row for row, it matches SalesDetails in first string, header, fourth string, type tag
    /// and flags. The one difference in the columns is GenelTutar's width: 82 here against 120 in
    /// SalesDetails. Because the two detail lists are independent literals, an edit meant for both
    /// detail screens has to be repeated in each.
    /// </summary>
    internal static readonly ScreenDefinition PurchasesDetails = new(
        "invoices-purchasesDetails",
        "Alım Faturaları",
        "/api/invoices/purchases",
        [
            new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text", true, true),
            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text", true, true),
            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number", true, true),
            new ScreenColumn("Brm", "Brm", 120, "Brm", "text", true, true),
            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number", true, true),
            new ScreenColumn("Brut", "Brut", 120, "Brut", "number", true, true),
            new ScreenColumn("Net", "Net", 120, "Net", "number", true, true),
            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number", true, true),
            new ScreenColumn("GenelTutar", "GenelTutar", 82, "GenelTutar", "number", true, true),
            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text", true, true),
            new ScreenColumn("Isk1", "Isk1", 120, "Isk1", "number", true, true),
            new ScreenColumn("Isk2", "Isk2", 120, "Isk2", "number", true, true),
            new ScreenColumn("Isk3", "Isk3", 120, "Isk3", "number", true, true),
            new ScreenColumn("Isk4", "Isk4", 120, "Isk4", "number", true, true),
            new ScreenColumn("Isk5", "Isk5", 120, "Isk5", "number", true, true),
            new ScreenColumn("Isk6", "Isk6", 120, "Isk6", "number", true, true),
        ]);
}
