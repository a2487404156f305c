/*
 * Holds two fixed column layouts for sent-document grids, one for invoices and one for archive
 * documents. Each entry gives a data key, a caption, a width and an empty string. Most entries
 * also give a kind: date, number, text or boolean. A few add three boolean flags.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class SentElectronicInvoiceScreen
{
    /// <summary>
    /// The invoice layout carries response columns (`YanitGeldi`, `YanitAciklamasi`, `YanitUuid`),
    /// the private note and the manager-approval columns, none of which appear in the archive
    /// layout.
    /// </summary>
    internal static readonly ScreenColumn[] Invoice =
    [
        new("TarihSaat", "Gönderilme Saati", 120, "", "date"), new("IssueDate", "Fatura Tarihi", 120, "", "date"), new("FaturaNo", "Fatura No", 120),
        new("InvoiceTypeCode", "Fatura Türü", 120), new("ProfileID", "Senaryo", 120), new("AliciVkno", "Alıcı VkNo", 114), new("AliciUnvani", "Alıcı Ünvani", 199),
        new("DocumentCurrencyCode", "Döviz Türü", 100, "", "text", false, false, true), new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "", "number"),
        new("PayableAmount", "Fatura Toplamı", 120, "", "number"), new("NetTutarYerel", "Yerel Net Tutar (TL)", 150, "", "number"),
        new("KdvTutarYerel", "Yerel KDV Tutarı (TL)", 150, "", "number"), new("GenlTutarYerel", "Yerel Toplam (TL)", 150, "", "number"),
        new("destinationUrn", "Gönderen Etiketi", 144), new("UUID", "UuID", 120), new("DurumYazi", "Durum Açıklaması", 120), new("DurumKodu", "Durum Kodu", 120),
        new("XmlVar", "Xml Var", 120, "", "boolean"), new("YanitGeldi", "Yanit Geldi", 120, "", "boolean"), new("YanitAciklamasi", "Yanit Aciklamasi", 120), new("YanitUuid", "YanitUuid", 120),
        new("Yazdirildi", "Yazdirildi", 120, "", "boolean"), new("GonderenVkno", "Gönderen Vkno", 89), new("OzelNot", "Ozel Not", 120, "", "text", true),
        new("YoneticiOnayi", "Yonetici Onayi", 120, "", "boolean"), new("YoneticiOnaylayan", "Yonetici Onaylayan", 120), new("YoneticiOnayTarihi", "Yonetici Onay Tarihi", 120, "", "date"),
        new("HataAldi", "HataAldi", 120, "", "boolean", true, true, false), new("Iptal", "Iptal", 120, "", "boolean", true, true, false)
    ];

    /// <summary>
    /// The archive layout adds the e-mail address and resend columns and moves `GonderenVkno` up
    /// beside `AliciVkno`. `Iptal` is captioned "Iptal Edildi" and, unlike in the invoice layout,
    /// has no extra flags.
    /// </summary>
    internal static readonly ScreenColumn[] Archive =
    [
        new("TarihSaat", "Gönderilme Saati", 120, "", "date"), new("IssueDate", "Fatura Tarihi", 120, "", "date"), new("FaturaNo", "Fatura No", 120),
        new("InvoiceTypeCode", "Fatura Türü", 120), new("ProfileID", "Senaryo", 120), new("AliciVkno", "Alıcı VkNo", 106), new("GonderenVkno", "Gönderen Vkno", 103),
        new("AliciUnvani", "Alıcı Ünvani", 199), new("DocumentCurrencyCode", "Döviz Türü", 100, "", "text", false, false, true),
        new("TaxExclusiveAmount", "Kdv Hariç Tutar", 120, "", "number"), new("PayableAmount", "Fatura Toplamı", 120, "", "number"),
        new("NetTutarYerel", "Yerel Net Tutar (TL)", 150, "", "number"), new("KdvTutarYerel", "Yerel KDV Tutarı (TL)", 150, "", "number"),
        new("GenlTutarYerel", "Yerel Toplam (TL)", 150, "", "number"), new("destinationUrn", "Gönderen Etiketi", 144), new("UUID", "UuID", 120),
        new("DurumYazi", "Durum Açıklaması", 120), new("DurumKodu", "Durum Kodu", 120), new("Iptal", "Iptal Edildi", 120, "", "boolean"),
        new("EmailAdresi", "EmailAdresi", 120), new("YenidenMailGonderildi", "TekrarMailGonderildi", 120), new("XmlVar", "Xml Var", 120, "", "boolean"),
        new("Yazdirildi", "Yazdirildi", 120, "", "boolean"), new("HataAldi", "HataAldi", 120, "", "boolean", true, true, false)
    ];
}
