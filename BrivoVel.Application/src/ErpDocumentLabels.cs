/*
 * Maps numeric type codes of invoices, cash slips, bank slips and material slips to Turkish
 * display labels. Each method is a stateless switch over a short, with no shared data. Unknown
 * codes yield an empty string, except for bank slips, where an unknown positive code gets a
 * generic numbered label.
 */
namespace BrivoVel.Application;

public static class ErpDocumentLabels {
    /// <summary>
    /// Invoice codes run without gaps from 1 to 10, covering purchase, return, service and
    /// self-employment documents. Any other value, including 0 and negatives, returns "".
    /// </summary>
    public static string Fatura_Turu_SozelGetir(short turu) {
        return turu switch {
            1 => "Alım Faturası",
            2 => "Müstahsil Makbuzu",
            3 => "Toptan Satış İade Faturası",
            4 => "Alınan Hizmet Faturası",
            5 => "Alınan Serbest Meslek Makbuzu",
            6 => "Alım İade faturası",
            7 => "Perakende Satış Fişi",
            8 => "Toptan Satış Faturası",
            9 => "Verilen Hizmet Faturası",
            10 => "Kesilen Serbest Meslek Makbuzu",
            _ => ""
        };
    }

    /// <summary>
    /// Cash slip codes are sparse: 1, 2, 5, 20, 30–32, 34, 35, 70–74, 80, 85, 90 and 91. Listing 85
    /// after 90 is harmless because constant patterns match by value, not by order. Codes 70, 71
    /// and 85 share their labels with the bank slip lookup.
    /// </summary>
    public static string KasaFisi_Turu_SozelGetir(short turu) {
        return turu switch {
            1 => "Nakit Cari Tahsilat",
            2 => "Nakit Cari Ödeme",
            5 => "Muhtelif Giriş",
            20 => "Perakende Tahsilat Girişi",
            30 => "Çek Tahsilatı",
            31 => "Çek Ödeme",
            32 => "Senet Tahsilatı",
            34 => "Parçalı Senet Tahsilatı",
            35 => "Senet Ödeme",
            70 => "Banka Hesabtan Çekme",
            71 => "Banka Hesaba Yatırma",
            72 => "Kendi Kredi Kartı Borç Ödemesi",
            73 => "Kredi Kartından Nakit Avans",
            74 => "Kredi Girişi",
            80 => "Muhtelif Fiş",
            90 => "Kasa Devir Girişi",
            85 => "Kur Farkı Fişi",
            91 => "Virman Fişi",
            _ => ""
        };
    }

    public static string BankaFisi_Turu_SozelGetir(short turu) {
        // The guarded discard must follow every constant arm, or it would take their codes first.
        // For example, 12 has no arm and returns "Tür 12", while 0 or -3 fail the guard and fall
        // to "".
        return turu switch {
            1 => "Gelen Havale",
            2 => "Gelen Eft",
            3 => "Gönderilen Havale",
            4 => "Gönderilen Eft",
            5 => "Hesaplar Arası Havale",
            6 => "Hesaplar Arası Eft",
            7 => "Kredi Kartı Visa Blokaj Çözülmesi",
            8 => "Kredi Kartından Nakit Avans",
            9 => "Kredi Girişi",
            10 => "Hesaptan Kredi Taksidi Ödeme",
            11 => "İşlem Fişi",
            13 => "Hesaptan Kredi Kartı Ödeme",
            14 => "Kredi Kartı İşlemi",
            22 => "Kredi Kartı Cari Pos Tahsilatı",
            38 => "Dekont Fişi",
            44 => "Akreditif Açılışı",
            47 => "Akreditif Ödemesi",
            51 => "Dbs Hesaba Geçme",
            52 => "Dbs Fatura Ödemesi",
            54 => "Bankadan Alınan Hizmet Faturası",
            58 => "Bankaya Toptan Satış Faturası",
            59 => "Bankaya Verilen Hizmet Faturası",
            61 => "Müşteri Çek Tahsili",
            62 => "Borç Çeki Ödeme",
            63 => "Müşteri Seneti Tahsili",
            64 => "Borç Senedi Ödeme",
            70 => "Banka Hesabtan Çekme",
            71 => "Banka Hesaba Yatırma",
            72 => "Personele Yapılan Ödemeler",
            73 => "Personelden Gelen Ödeme İadeleri",
            74 => "Personele Gönderilen Havale Eft",
            75 => "Personelden Gelen Havale Eft",
            85 => "Kur Farkı Fişi",
            90 => "Banka Devir Girişi",
            91 => "Hesaplar Arası Virman Fişi",
            _ when turu > 0 => "Tür " + turu.ToString(),
            _ => ""
        };
    }

    /// <summary>
    /// Material slip codes are 11–13, 15–22, 25–27 and 90. The gaps 14, 23 and 24, like every other
    /// unlisted value, return "".
    /// </summary>
    public static string MalzemeFisi_Turu_SozelGetir(short turu) {
        return turu switch {
            11 => "Alım İrsaliyesi",
            12 => "Konsinye Alım İrsaliyesi",
            13 => "Toptan Satış İade İrsaliyesi",
            15 => "Konsinye Alım İade İrsaliyesi",
            16 => "Alım İade İrsaliyesi",
            17 => "Konsinye Satış İrsaliyesi",
            18 => "Toptan Satış İrsaliyesi",
            19 => "Veresiye Fişi",
            20 => "Ambar Depolar Arası Transfer Fişi",
            21 => "Sayım Fazlası Fişi (Depo Girişi)",
            22 => "Sayım Eksiği Fişi  (Depo Çıkışı)",
            25 => "Sarf Fişi",
            26 => "Üretimden Giriş Fişi",
            27 => "Fire Fişi",
            90 => "Devir Fişi",
            _ => ""
        };
    }
}
