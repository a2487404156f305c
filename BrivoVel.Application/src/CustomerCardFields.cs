/*
 * Builds, once at type initialization, the fixed list of customer card field descriptors that
 * `All` exposes, and pairs it with a map from mandatory-field setting keys to field names in that
 * list. Each descriptor carries a field name, a display label, a tab name, an editor type and, for
 * select editors, an option list. Those options come either from the local `Options` helper or
 * from `CustomerSectorOptions` and `CustomerSourceOptions`. Every entry in the returned list keeps
 * the order in which `Build` adds it.
 */
namespace BrivoVel.Application;

using System.Collections.Generic;
using System.Linq;
using BrivoVel.Contracts;

/// <summary>
/// Mikro Müşteri (Cari) kart şeması: kartta gösterilen alanlar, sekmeleri, editör tipleri,
/// seçenek listeleri ve salt-okunur işaretleri.
/// </summary>
public static class CustomerCardFields
{
    /// <summary>
    /// Gives each label its zero-based position as its code, so `Options("Tanımlı Değil", "Fiyat
    /// 1", "Fiyat 2")` yields "0" → "Tanımlı Değil", "1" → "Fiyat 1" and "2" → "Fiyat 2". Inserting
    /// or reordering a label shifts the code of every later label. No labels gives an empty array.
    /// </summary>
    private static CardOption[] Options(params string[] labels) =>
        labels.Select((s, i) => new CardOption(i.ToString(), s)).ToArray();
    /// <summary>
    /// Assembles the descriptors in three stages: the literal list, then the three weekday selects,
    /// then the numbered custom fields. Later stages append to the end, so the weekday fields
    /// follow the Muhasebe entries in the list even though their tab is "Diğer".
    /// </summary>
    private static IReadOnlyList<CardField> Build()
    {
        // Positional arguments are name, label, tab, editor type and an optional option list.
        // `ReadOnly` is set only on `OncekiKodu`, `MuhasebeKodu` and `MuhasebeNazimHesap`. For
        // `Turu`, the codes run from "0" for "Alıcı+Satıcı" to "8" for "Diğer". Editor types in
        // use are "text", "memo", "boolean", "lookup", "select", "number", "integer" and "date".
        var items = new List<CardField>
        {
            // Temel Bilgiler
            new("Kodu", "Kodu", "Başlık", "text"),
            new("Adi", "Adı (Resmi Ünvan)", "Başlık", "text"),
            new("Adi2", "Adı (Bilinen Ad)", "Başlık", "text"),
            new("Ilgili", "İlgili", "Başlık", "text"),
            new("Aktif", "Aktif", "Başlık", "boolean"),
            new("GizliBelgeOndeger", "Gizli Belge Öndeğer", "Başlık", "boolean"),
            new("YetkiKodu", "Yetki Kodu", "Başlık", "lookup"),
            new("BolumKodu", "Şb / Bölüm", "Başlık", "lookup"),
            // Hesap Türü sabit 9 kalem; kodlar sırayla eşlenir.
            new("Turu", "Hesap Türü", "Başlık", "select", Options("Alıcı+Satıcı", "Alıcı", "Satıcı", "E-Ticaret", "Toptancı", "Kefil", "Müstahsil", "Avukat", "Diğer")),
            new("KullanimTuru", "Kullanım Türü", "Başlık", "select", Options("Müşteri", "Tedarikçi", "Bayi / Satıcı", "Distribütör", "Alt Yüklenici / Taşeron", "Fason Üretici", "Personel", "Ortak / Hissedar", "Grup Şirketi", "Kamu Kurumu", "Diğer")),
            new("SektorKodu", "Sektör", "Başlık", "select", CustomerSectorOptions.All),
            // Genel
            new("Adres", "Adres", "Genel", "memo"),
            new("MahalleAdi", "Mahalle", "Genel", "text"),
            new("Ilce", "İlçe", "Genel", "text"),
            new("Il", "İl", "Genel", "text"),
            new("Ulke", "Ülke Kodu", "Genel", "text"),
            new("PostaKodu", "Posta Kodu", "Genel", "text"),
            new("Tel1", "Tel 1", "Genel", "text"),
            new("Tel2", "Tel 2", "Genel", "text"),
            new("Tel3", "Tel 3", "Genel", "text"),
            new("CepTel", "Cep Tel", "Genel", "text"),
            new("Fax", "Fax", "Genel", "text"),
            new("BayiClientId", "Bayi", "Genel", "lookup"),
            new("SirketTuru", "İşletme Türü", "Genel", "select", Options("Gerçek Kişi (Şahıs Şirket)", "Tüzel Kişi (Ltd.,Aş.,Koll.,Kom. Şirket)")),
            new("VergiDaire", "Vergi Dairesi", "Genel", "text"),
            new("VergiNo", "Vergi No", "Genel", "text"),
            new("TckNo", "Tck No", "Genel", "text"),
            new("SahisAdi", "Yetkili Adı", "Genel", "text"),
            new("SahisSoyadi", "Yetkili Soyadı", "Genel", "text"),
            new("PlasiyerId", "Satış Tems(Plasiyer)", "Genel", "lookup"),
            new("BolgeKodu", "Bölge", "Genel", "text"),
            new("AltBolgeKodu", "Alt Bölge", "Genel", "text"),
            new("GrupKodu", "Grup", "Genel", "text"),
            new("AltGrupKodu", "Alt Grup", "Genel", "text"),
            new("Email", "E-mail", "Genel", "text"),
            new("EmailBform", "E-mail B-Formu", "Genel", "text"),
            new("ProjeId", "Proje Kodu", "Genel", "lookup"),
            new("Ozelkod1", "Kod 1", "Genel", "text"),
            new("Ozelkod2", "Kod 2", "Genel", "text"),
            new("Ozelkod3", "Kod 3", "Genel", "text"),
            new("Ozelkod4", "Kod 4", "Genel", "text"),
            new("Ozelkod5", "Kod 5", "Genel", "text"),
            new("SabitFiyatSira", "Sabit Fiyat Sıra", "Genel", "select", Options("Tanımlı Değil", "Fiyat 1", "Fiyat 2", "Fiyat 3", "Fiyat 4", "Fiyat 5")),
            new("OdemeKodu", "Ödeme Kodu", "Genel", "text"),
            new("DovizTuru", "Cari Döviz Tipi", "Genel", "lookup"),
            new("DovizTuruKilitli", "Döviz Tipi Kilitli", "Genel", "boolean"),
            new("RaporlamaDovizTuru", "Cari Rap. Döviz Tipi", "Genel", "lookup"),
            new("HesapKapatmaTipi", "Hesap Tipi", "Genel", "select", CustomerSourceOptions.Get("comboBoxEditHesapKapatmaTipi")),
            new("OdemeTipi", "Ödeme Tipi", "Genel", "select", Options("Açık Hesap", "Çek", "Senet", "Havale Eft", "Dbs", "Bilinmiyor", "Peşin")),
            new("OncekiKodu", "Önceki Kodu", "Genel", "text", ReadOnly: true),
            new("MikroIhracat", "Mikro İhracat", "Genel", "boolean"),
            // Diğer
            new("WebSite", "Web Adresi", "Diğer", "text"),
            new("Facebook", "Facebook", "Diğer", "text"),
            new("Twitter", "Twitter", "Diğer", "text"),
            new("Instagram", "Instagram", "Diğer", "text"),
            new("Not1", "Not", "Diğer", "memo"),
            new("Not2", "Not 2", "Diğer", "memo"),
            new("IstasyonKodu", "İstasyon Kodu", "Diğer", "text"),
            new("TapdkKodu", "Tapdk Kodu", "Diğer", "text"),
            // Risk Tanımları
            new("Risklimit", "Risk Limiti", "Risk Tanımları", "number"),
            new("SiparisRiskLimit", "Sipariş Risk Limiti", "Risk Tanımları", "number"),
            new("DbsKrediLimiti", "DBS Kredi Limiti", "Risk Tanımları", "number"),
            new("RiskDavranim", "Risk Limiti Davranımı", "Risk Tanımları", "select", CustomerSourceOptions.Get("comboBoxEditRisklimitiDavranim")),
            // Mobil Satış Yetkisi
            new("MobilSatisRiskInsiyatifli", "Mobil Satışda Risk Limiti · İnsiyatif Var", "Risk Tanımları", "boolean"),
            new("MobilSatisdaGunuGecInsiyatifi", "Mobil Satışda Günü Geçmiş · İnsiyatif Var", "Risk Tanımları", "boolean"),
            new("MobilYoneticiNotu", "Mobil Yönetici Notu", "Risk Tanımları", "memo"),
            new("IslemTarihiKilitlenecek", "İşlem Tarihi Kilitlenecek", "Risk Tanımları", "boolean"),
            new("IslemTarihiKilitGunSayisi", "Kilit Gün Sayısı", "Risk Tanımları", "integer"),
            new("VadeTarihiKilitlenecek", "Vade Tarihi Kilitlenecek", "Risk Tanımları", "boolean"),
            new("VadeTarihiGunSayisi", "Vade Gün Sayısı", "Risk Tanımları", "integer"),
            // Sevk Adresleri (Şubeler)
            new("KonumLatitude", "Konum Latitude", "Şubeler (Sevk Adresleri)", "number"),
            new("KonumLongitude", "Konum Longitude", "Şubeler (Sevk Adresleri)", "number"),
            // E-Belge (E-Fatura / E-İrsaliye)
            new("Efatura", "E-Fatura Kullanıcısı", "E-Belge", "boolean"),
            new("EfaturaGbEtiketi", "E-Fatura Gönderici Birim Etiketi", "E-Belge", "text"),
            new("EfaturaPkEtiketi", "E-Fatura Posta Kutusu Etiketi", "E-Belge", "text"),
            new("EfaturaSenaryo", "E-Fatura Gönderim Senaryo", "E-Belge", "select", CustomerSourceOptions.Get("comboBoxEditEfaturaSenaryo")),
            new("EIrsaliye", "E-İrsaliye Kullanıcısı", "E-Belge", "boolean"),
            new("EIrsaliyeGbEtiketi", "E-İrsaliye Gönderici Birim Etiketi", "E-Belge", "text"),
            new("EIrsaliyePkEtiketi", "E-İrsaliye Posta Kutusu Etiketi", "E-Belge", "text"),
            new("EIrsaliyeSenaryo", "E-İrsaliye Gönderim Senaryo", "E-Belge", "select", CustomerSourceOptions.Get("comboBoxEditEirsaliyeSenaryo")),
            // Muhasebe (read-only)
            new("MuhasebeKodu", "Muhasebe Hesabı", "Muhasebe", "text", ReadOnly: true),
            new("MuhasebeNazimHesap", "Nazım Muhasebe Hesabı", "Muhasebe", "text", ReadOnly: true),
        };
        // Adds `RutGunu`, `SevkGunu` and `BildirimGunu` as three selects with the same labels.
        foreach (var (n, l) in new[] { ("RutGunu", "Rut Günü"), ("SevkGunu", "Sevk Günü"), ("BildirimGunu", "Bildirim Günü") })
        {
            // `Options` runs once per field, so each field gets its own array. Codes map "0" to
            // "Belirsiz", "1" to "Pazartesi" and so on up to "7" for "Pazar".
            items.Add(new CardField(n, l, "Diğer", "select", Options("Belirsiz", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar")));
        }
        // Appends ten text fields named `OzelAlanStr1` through `OzelAlanStr10`, each labelled with
        // the same number.
        for (var i = 1; i <= 10; i++) items.Add(new CardField($"OzelAlanStr{i}", $"Özel Alan {i}", "Özel Alanlar", "text"));
        // Adds two fields per iteration, so decimals and dates interleave. The order is
        // `OzelAlanDecimal1`, `OzelAlanDate1`, `OzelAlanDecimal2`, and so on through
        // `OzelAlanDate5`, ten fields in total.
        for (var i = 1; i <= 5; i++)
        {
            items.Add(new CardField($"OzelAlanDecimal{i}", $"Sayısal Alan {i}", "Özel Alanlar", "number"));
            items.Add(new CardField($"OzelAlanDate{i}", $"Tarih Alanı {i}", "Özel Alanlar", "date"));
        }
        // The loops above append 3 + 10 + 10 = 23 fields after the literal list. The `List` is
        // returned through its read-only interface.
        return items;
    }
    /// <summary>
    /// `Build` runs once, during static initialization, before `MandatorySettings` is created; it
    /// does not read that dictionary, so the order of these two initializers has no effect on the
    /// result. `Build` does call `CustomerSectorOptions` and `CustomerSourceOptions`, so their
    /// static state is initialized here. Every value in `MandatorySettings` matches a `Name` in
    /// this list. Dictionary keys and values use ordinal, case-sensitive strings, so for example
    /// the setting "CariOzelKod1Zorunlu" must map to "Ozelkod1", spelled exactly as the field is
    /// named.
    /// </summary>
    public static readonly IReadOnlyList<CardField> All = Build();

    /// <summary>
    /// Mikro Mobil Satış zorunlu alan ayarları → cari alan adı.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MandatorySettings =
        new Dictionary<string, string>
        {
            ["CariPlasiyerZorunlu"] = "PlasiyerId",
            ["CariAdresZorunlu"] = "Adres",
            ["CariIlZorunlu"] = "Il",
            ["CariIlceZorunlu"] = "Ilce",
            ["CariVergiDairesiZorunlu"] = "VergiDaire",
            ["CariTelZorunlu"] = "Tel1",
            ["CariOzelKod1Zorunlu"] = "Ozelkod1",
            ["CariOzelKod2Zorunlu"] = "Ozelkod2",
            ["CariEmailZorunlu"] = "Email",
            ["CariOdemeKoduZorunlu"] = "OdemeKodu",
            ["CariBolgeZorunlu"] = "BolgeKodu",
            ["CariAltBolgeZorunlu"] = "AltBolgeKodu",
        };
}
