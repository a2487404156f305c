namespace BrivoVel.Application;

/// <summary>
/// The three tax code lists behind /api/tax-codes/{mode} and TaxCodeStore: VAT withholding codes (TevkifatKodlari: Pay,
/// Payda, the two withholding accounts, per company or shared), extra tax codes (EkVergiKodlari: Oran, KdvOrani, account,
/// Stopaj) and VAT exemption codes (KdvIstisnaKodlari: full exemption, registered export, special base).
/// </summary>
public static class TaxCodeRules
{
    /// <summary>
    /// Only these three keys are accepted, and any other key throws. The extra-tax mode has no
    /// payable account column, and the exemption mode has no rate or account columns, so their
    /// names are left empty.
    /// </summary>
    public static TaxCodeMode Mode(string key) => key switch
    {
        "withholding" => new(key, "2-1-4", "TevkifatKodlari", "Tevkifat Kodları", "Pay", "Payda", "TevkifatIndKdvHesapKodu", "TevkifatOdenecekVergiHesabi"),
        "extra" => new(key, "2-1-5", "EkVergiKodlari", "Ek Vergi Kodları", "Oran", "KdvOrani", "MuhasebeHesabi", ""),
        "exemption" => new(key, "16-5-1", "KdvIstisnaKodlari", "Kdv Muafiyet Kodları", "", "", "", ""),
        _ => throw new ArgumentException("Vergi kodu türü geçersiz.")
    };

    /// <summary>
    /// The row as written. A withholding rate is Pay/Payda, so both must be above zero and Pay may not pass Payda (the
    /// invoice screens offer only such codes). A default row carries no accounts, so loading defaults keeps the accounts
    /// already entered. A new withholding code belongs to the company.
    /// </summary>
    public static Dictionary<string, object?> Values(TaxCodeMode mode, TaxCodeChange row, bool insert, string company, bool defaults)
    {
        // A null code counts as empty. Surrounding spaces are trimmed before the check and before
        // storing, so " 601 " is saved as "601" and a code of only spaces is rejected.
        var code = (row.Kodu ?? "").Trim();
        if (code.Length == 0) throw new ArgumentException(mode.Title + " için kod girin.");
        var values = new Dictionary<string, object?> { ["Kodu"] = code, ["Adi"] = row.Adi ?? "" };
        // Exemption rows store only the three flags, with null stored as false. The method returns
        // before the rate and account steps, so First, Second and the accounts are never written
        // for this mode.
        if (mode.Exemption) { values["TamIstisna"] = row.TamIstisna ?? false; values["IhracKayitli"] = row.IhracKayitli ?? false; values["OzelMatrah"] = row.OzelMatrah ?? false; return values; }
        // Only withholding is checked. Pay 4 with Payda 10 passes, while 0/10, 4/0 and 11/10
        // throw. Extra-tax rates are written as given.
        if (mode.Withholding && (row.First <= 0 || row.Second <= 0 || row.First > row.Second)) throw new ArgumentException(code + " kodlu tevkifatın pay ve paydası sıfırdan büyük olmalı, pay paydadan büyük olamaz.");
        // The target columns come from the mode: Pay and Payda for withholding, Oran and KdvOrani
        // for extra tax.
        values[mode.First] = row.First; values[mode.Second] = row.Second;
        // The payable account is written only for withholding, so the empty column name of the
        // extra-tax mode never becomes a key.
        if (!defaults) { values[mode.Account] = row.Account ?? ""; if (mode.Withholding) values[mode.PayableAccount] = row.PayableAccount ?? ""; }
        // SirketKodu is set only on insert, so an update never moves a code to another company.
        // Stopaj is written for extra-tax codes only, with null stored as false.
        if (mode.Withholding) { if (insert) values["SirketKodu"] = company; } else values["Stopaj"] = row.Stopaj ?? false;
        return values;
    }

    /// <summary>
    /// The Revenue Administration's standard lists: VAT withholding codes 601-627 with their rates (650 "Diğerleri" is no
    /// longer one, so loading them removes it), the tax type codes for extra taxes (0003 and 0011 are withheld income and
    /// corporate tax) and the VAT exemption codes (3xx full, 250/350 the others, 7xx registered export, 8xx special base).
    /// </summary>
    public static TaxCodeChange[] Defaults(TaxCodeMode mode) => mode.Key switch
    {
        "withholding" => [W("601", "Yapım İşleri ile Bu İşlerle Birlikte İfa Edilen Mühendislik-Mimarlık ve Etüt-Proje Hizmetleri", 4), W("602", "Etüt, Plan-Proje, Danışmanlık, Denetim ve Benzeri Hizmetler", 9), W("603", "Makine, Teçhizat, Demirbaş ve Taşıtlara Ait Tadil, Bakım ve Onarım Hizmetleri", 7), W("604", "Yemek Servis Hizmeti", 5), W("605", "Organizasyon Hizmeti", 5), W("606", "İşgücü Temin Hizmetleri", 9), W("607", "Özel Güvenlik Hizmeti", 9), W("608", "Yapı Denetim Hizmetleri", 9), W("609", "Fason Olarak Yaptırılan Tekstil ve Konfeksiyon İşleri, Çanta ve Ayakkabı Dikim İşleri ve Bu İşlere Aracılık Hizmetleri", 7), W("610", "Turistik Mağazalara Verilen Müşteri Bulma / Götürme Hizmetleri", 9), W("611", "Spor Kulüplerinin Yayın, Reklam ve İsim Hakkı Gelirlerine Konu İşlemleri", 9), W("612", "Temizlik Hizmeti", 9), W("613", "Çevre ve Bahçe Bakım Hizmetleri", 9), W("614", "Servis Taşımacılığı Hizmeti", 5), W("615", "Her Türlü Baskı ve Basım Hizmetleri", 7), W("616", "5018 Sayılı Kanuna Ekli Cetvellerdeki İdare, Kurum ve Kuruşlara Yapılan Diğer Hizmetler", 5), W("617", "Hurda Metalden Elde Edilen Külçe Teslimleri", 7), W("618", "Hurda Metalden Elde Edilenler Dışındaki Bakır, Çinko, Demir Çelik, Alüminyum ve Kurşun Külçe Teslimi", 7), W("619", "Bakır, Çinko, Alüminyum ve Kurşun Ürünlerinin Teslimi", 7), W("620", "İstisnadan Vazgeçenlerin Hurda ve Atık Teslimi", 7), W("621", "Metal, Plastik, Lastik, Kauçuk, Kağıt ve Cam Hurda ve Atıklardan Elde Edilen Hammadde Teslimi", 9), W("622", "Pamuk, Tiftik, Yün ve Yapağı ile Ham Post ve Deri Teslimleri", 9), W("623", "Ağaç ve Orman Ürünleri Teslimi", 5), W("624", "Yük Taşımacılığı Hizmeti", 2), W("625", "Ticari Reklam Hizmetleri", 3), W("626", "Diğer Teslimler", 2), W("627", "Demir-Çelik Ürünlerinin Teslimi", 5)],
        "extra" => [X("0003", "Gelir Vergisi Stopajı", true), X("0011", "Kurumlar Vergisi Stopajı", true), X("0021", "Banka Muameleleri Vergisi"), X("0061", "Kaynak Kullanımı Destekleme Fonu Kesintisi"), X("0071", "ÖTV 1. Liste"), X("0073", "ÖTV 3. Liste"), X("0074", "ÖTV 4. Liste"), X("0075", "ÖTV 3A Liste"), X("0076", "ÖTV 3B Liste"), X("0077", "ÖTV 3C Liste"), X("1047", "Damga Vergisi"), X("1048", "5035 Sayılı Kanuna Göre Damga Vergisi"), X("4071", "Elektrik ve Havagazı Tüketim Vergisi"), X("4080", "Özel İletişim Vergisi"), X("4081", "5035 Sayılı Kanuna Göre Özel İletişim Vergisi"), X("4171", "Petrol ve Doğalgaz Boru Hatları ile Taşımacılığı Vergisi"), X("8001", "Borsa Tescil Ücreti"), X("8002", "Enerji Fonu"), X("8004", "TRT Payı"), X("8005", "Elektrik Tüketim Vergisi"), X("8006", "Telsiz Kullanım Ücreti"), X("8007", "Telsiz Ruhsat Ücreti"), X("8008", "Çevre Temizlik Vergisi"), X("9021", "4961 Banka Sigorta Muameleleri Vergisi"), X("9040", "Mera Fonu"), X("9077", "ÖTV 2. Liste (Motorlu Taşıt Araçları)"), X("9944", "Belediyelere Ödenen Hal Rüsumu")],
        "exemption" => [E("250", "Diğerleri (Kısmi İstisna)"), E("301", "11/1-a Mal İhracatı", true), E("302", "11/1-a Hizmet İhracatı", true), E("303", "11/1-a Roaming Hizmetleri", true), E("304", "13/a Deniz, Hava ve Demiryolu Taşıma Araçlarının Teslimi", true), E("305", "13/b Deniz ve Hava Taşıma Araçları İçin Liman ve Hava Meydanlarında Yapılan Hizmetler", true), E("306", "13/c Petrol Aramaları ve Petrol Boru Hatlarının İnşa ve Modernizasyonuna İlişkin Teslim ve Hizmetler", true), E("307", "13/c Maden Arama, Altın, Gümüş ve Platin Madenleri İçin İşletme, Zenginleştirme ve Rafinaj Faaliyetlerine İlişkin Teslim ve Hizmetler", true), E("308", "13/d Teşvikli Yatırım Mallarının Teslimi", true), E("309", "13/e Limanlar ve Hava Meydanlarının İnşası, Yenilenmesi ve Genişletilmesi", true), E("310", "13/f Ulusal Güvenlik Amaçlı Teslim ve Hizmetler", true), E("311", "14/1 Uluslararası Taşımacılık", true), E("312", "15/a Diplomatik Organ ve Misyonlara Yapılan Teslim ve Hizmetler", true), E("313", "15/b Uluslararası Kuruluşlara Yapılan Teslim ve Hizmetler", true), E("314", "19/2 Usulüne Göre Yürürlüğe Girmiş Uluslararası Anlaşmalar Kapsamındaki İstisnalar", true), E("315", "14/3 İhraç Konusu Eşyayı Taşıyan Kamyon, Çekici ve Yarı Römorklara Yapılan Motorin Teslimleri", true), E("316", "11/1-a Serbest Bölgelerdeki Müşteriler İçin Yapılan Fason Hizmetler", true), E("350", "Diğerleri (Tam İstisna)", true), E("701", "3065 S.K. 11/1-c md. Kapsamındaki İhraç Kayıtlı Satış", export: true), E("702", "DİİB ve Geçici Kabul Rejimi Kapsamındaki Satışlar", export: true), E("703", "4760 S.K. ÖTV 8/2 md. Kapsamındaki İhraç Kayıtlı Satış", export: true), E("704", "3065 S.K. 11/1-c md. Kapsamındaki Türkiye'de İkamet Etmeyenlere Özel Fatura ile Yapılan Satış", export: true), E("801", "Milli Piyango, Spor Toto vb. Oyunlar", special: true), E("802", "At Yarışları ve Diğer Müşterek Bahis ve Talih Oyunları", special: true), E("803", "Profesyonel Sanatçıların Yer Aldığı Gösteriler, Konserler, Profesyonel Sporcuların Katıldığı Sportif Faaliyetler, Maçlar, Yarışlar ve Yarışmalar", special: true), E("804", "Gümrük Depolarında ve Müzayede Mahallerinde Yapılan Satışlar", special: true), E("805", "Altından Mamul veya Altın İçeren Ziynet Eşyaları ile Sikke Altınların Teslimi", special: true), E("806", "Tütün Mamülleri", special: true), E("807", "Muzır Neşriyat Kapsamındaki Gazete, Dergi vb. Periyodik Yayınlar", special: true), E("808", "Gümüşten Mamul veya Gümüş İçeren Ziynet Eşyaları ile Sikke Gümüşlerin Teslimi", special: true), E("809", "Belediyeler Tarafından Yapılan Şehiriçi Yolcu Taşımacılığında Kullanılan Biletlerin ve Kartların Bayilere Teslimi", special: true), E("810", "Ön Ödemeli Elektronik Haberleşme Hizmetleri", special: true), E("811", "TŞOF Tarafından Araç Plakaları ile Sürücü Kurslarında Kullanılan Bir Kısım Evrakın Teslimi", special: true), E("812", "KDV Uygulanmadan Alınan İkinci El Motorlu Kara Taşıtı veya Taşınmaz Alım Satımı", special: true)],
        _ => throw new ArgumentException("Vergi kodu türü geçersiz.")
    };
    /// <summary>
    /// Payda is always 10, so the rate is Pay tenths: 4 gives 4/10.
    /// </summary>
    static TaxCodeChange W(string code, string name, int pay) => new(0, code, name, pay, 10);
    static TaxCodeChange X(string code, string name, bool stopaj = false) => new(0, code, name, Stopaj: stopaj);
    /// <summary>
    /// The flags are independent, so code 250 sets none of them. The flags after the first are
    /// passed by name.
    /// </summary>
    static TaxCodeChange E(string code, string name, bool full = false, bool export = false, bool special = false) => new(0, code, name, TamIstisna: full, IhracKayitli: export, OzelMatrah: special);
}
