using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Column tables of the e-transformation screens. Responses are selected column by column from
/// EfaturaUygulamaYaniti (XmlVar is computed there); ledgers and the incoming archive list their
/// table rows.
/// </summary>
internal static class ETransformationScreen
{
    /// <summary>
    /// Every entry repeats one name as both its first and fourth argument, and every table in this
    /// class follows the same rule. Only Fatura ETTN, Alıcı Etiketi and Zarf ETTN pass the trailing
    /// false. ETTN columns are 250 wide here and in IncomingArchive.
    /// </summary>
    internal static readonly ScreenColumn[] Responses =
    [
        new("TarihSaat", "Gönderilme Tarihi", 135, "TarihSaat", "date", true, true),
        new("YanitNo", "Yanıt No", 150, "YanitNo", "text", true, true),
        new("UUID", "ETTN", 250, "UUID", "text", true, true),
        new("GelenFaturaNo", "Fatura No", 150, "GelenFaturaNo", "text", true, true),
        new("GelenFaturaUUID", "Fatura ETTN", 250, "GelenFaturaUUID", "text", true, true, false),
        new("YanitTuru", "Yanıt Türü", 100, "YanitTuru", "text", true, true),
        new("YanitAciklamasi", "Yanıt Açıklaması", 200, "YanitAciklamasi", "text", true, true),
        new("AliciVkno", "Alıcı VKN/TCKN", 110, "AliciVkno", "text", true, true),
        new("AliciUnvani", "Alıcı Ünvanı", 231, "AliciUnvani", "text", true, true),
        new("AliciEtiketi", "Alıcı Etiketi", 180, "AliciEtiketi", "text", true, true, false),
        new("EnvelopeUUID", "Zarf ETTN", 250, "EnvelopeUUID", "text", true, true, false),
        new("DurumKodu", "Durum Kodu", 90, "DurumKodu", "text", true, true),
        new("DurumYazi", "Durum", 200, "DurumYazi", "text", true, true),
        new("HataAldi", "Hata Aldı", 80, "HataAldi", "boolean", true, true),
        new("XmlVar", "XML", 60, "XmlVar", "boolean", true, true)
    ];

    /// <summary>The first eight columns come before the archive status columns the list inserts.</summary>
    internal static readonly ScreenColumn[] Ledgers =
    [
        new("Yil", "Yıl", 70, "Yil", "number", true, true),
        new("Ay", "Ay", 60, "Ay", "number", true, true),
        new("BolumKodu", "Bölüm", 85, "BolumKodu", "text", true, true),
        new("DurumKodu", "Durum Kodu", 90, "DurumKodu", "number", true, true),
        new("DurumAciklamasi", "Durum", 200, "DurumAciklamasi", "text", true, true),
        new("GibeGonderildi", "GİB'e Gönderildi", 110, "GibeGonderildi", "boolean", true, true),
        new("OnayliBeratIndirildi", "Onaylı Berat İndirildi", 140, "OnayliBeratIndirildi", "boolean", true, true),
        new("Yedeklendi", "Yedeklendi", 90, "Yedeklendi", "boolean", true, true),
        new("IkinciKopyagonderildi", "İkinci Kopya Gönderildi", 140, "IkinciKopyagonderildi", "boolean", true, true),
        new("KontrolNoYevmiye", "Yevmiye Kontrol No", 130, "KontrolNoYevmiye", "text", true, true),
        new("KontrolNoKebir", "Kebir Kontrol No", 130, "KontrolNoKebir", "text", true, true),
        new("OlusturanAdiSoyadi", "Oluşturan", 180, "OlusturanAdiSoyadi", "text", true, true),
        new("OlusturmaTarihi", "Oluşturma Tarihi", 135, "OlusturmaTarihi", "date", true, true)
    ];

    /// <summary>
    /// Only the first four arguments are given, so the later constructor parameters keep their
    /// defaults. The two control-number columns also leave the type to its default. Yil and Ay
    /// match the names and widths of the first two Ledgers columns.
    /// </summary>
    internal static readonly ScreenColumn[] LedgerNew =
    [
        new("Yil", "Yıl", 70, "Yil", "number"),
        new("Ay", "Ay", 60, "Ay", "number"),
        new("KontrolNoYevmiye", "Yevmiye Kontrol No", 130, "KontrolNoYevmiye"),
        new("KontrolNoKebir", "Kebir Kontrol No", 130, "KontrolNoKebir")
    ];

    /// <summary>EarsivGelen rows with the matching commercial invoice's number, total and difference.</summary>
    internal static readonly ScreenColumn[] IncomingArchive =
    [
        new("Tarih", "Fatura Tarihi", 110, "Tarih", "date", true, true),
        new("No", "Fatura No", 150, "No", "text", true, true),
        new("Ettn", "ETTN", 250, "Ettn", "text", true, true, false),
        new("VknoTckNo", "VKN/TCKN", 110, "VknoTckNo", "text", true, true),
        new("Unvan", "Ünvan", 231, "Unvan", "text", true, true),
        new("ToplamTutar", "Toplam Tutar", 120, "ToplamTutar", "number", true, true),
        new("VergiTutar", "Vergi Tutarı", 120, "VergiTutar", "number", true, true),
        new("OdenecekTutar", "Ödenecek Tutar", 120, "OdenecekTutar", "number", true, true),
        new("ParaBirimi", "Para Birimi", 80, "ParaBirimi", "text", true, true),
        new("GonderimYontemi", "Gönderim Yöntemi", 120, "GonderimYontemi", "text", true, true, false),
        new("TesisatNo", "Tesisat No", 110, "TesisatNo", "text", true, true, false),
        new("IptalDurumu", "İptal Durumu", 110, "IptalDurumu", "text", true, true),
        new("IptalItirazDurumu", "İptal/İtiraz Durumu", 130, "IptalItirazDurumu", "text", true, true),
        new("IptalItirazTarihi", "İptal/İtiraz Tarihi", 130, "IptalItirazTarihi", "date", true, true),
        new("TicariFaturaNo", "Kayıtlı Fatura No", 150, "TicariFaturaNo", "text", true, true),
        new("TicariGenelTutar", "Kayıtlı Fatura Tutarı", 130, "TicariGenelTutar", "number", true, true),
        new("TicariFarkTutar", "Tutar Farkı", 110, "TicariFarkTutar", "number", true, true),
        new("Kaydedildi", "Kaydedildi", 90, "Kaydedildi", "boolean", true, true),
        new("KayitTarihi", "Kayıt Tarihi", 135, "KayitTarihi", "date", true, true, false)
    ];

    /// <summary>Rows of a taxpayer check: the customer card and the labels the check found.</summary>
    internal static readonly ScreenColumn[] Taxpayers =
    [
        new("Kodu", "Cari Hesap Kodu", 86, "Kodu", "text", true, true),
        new("Adi", "Cari Hesap Adı", 231, "Adi", "text", true, true),
        new("Vkn", "VKN/TCKN", 110, "Vkn", "text", true, true),
        new("Efatura", "E-Fatura", 80, "Efatura", "boolean", true, true),
        new("Etiket", "Posta Kutusu Etiketi", 200, "Etiket", "text", true, true),
        new("EtiketGb", "Gönderici Birim Etiketi", 200, "EtiketGb", "text", true, true),
        new("EIrsaliye", "E-İrsaliye", 80, "EIrsaliye", "boolean", true, true),
        new("EirsaliyeEtiket", "İrsaliye Posta Kutusu", 200, "EirsaliyeEtiket", "text", true, true),
        new("EirsaliyeEtiketGb", "İrsaliye Gönderici Birim", 200, "EirsaliyeEtiketGb", "text", true, true),
        new("Aciklama", "Sonuç", 260, "Aciklama", "text", true, true)
    ];
}
