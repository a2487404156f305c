/*
 * Maps short numeric document type codes to Turkish display labels. Each method is a pure lookup:
 * a switch returns the label for a known code and an empty string for any other code, so callers
 * never get null or an exception for an unknown value. Four of the methods only forward to
 * ErpDocumentLabels and add no mapping of their own. No state is shared, so the methods can be
 * called in any order.
 */
namespace BrivoVel.Application.InvoiceFlow;

/// <summary>
/// Belge tür metinleri.
/// </summary>
public static class InvoiceFlowLabels
{
    /// <summary>
    /// Code 1 returns "Alınan Teklif" and 2 returns "Verilen Teklif"; any other value, such as 0 or
    /// 3, falls to default and yields "".
    /// </summary>
    public static string TeklifFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Alınan Teklif";
            case 2:
                return "Verilen Teklif";
            default:
                return "";
        }
    }

    /// <summary>
    /// Here 1 returns "Verilen Sipariş" and 2 returns "Alınan Sipariş", the opposite pairing of
    /// Alınan/Verilen from the offer method, so a code cannot be moved between the two methods and
    /// keep its meaning.
    /// </summary>
    public static string SiparisFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Verilen Sipariş";
            case 2:
                return "Alınan Sipariş";
            default:
                return "";
        }
    }

    public static string CariHareketleri_Turu_SozelGetir(short? turu)
    {
        // A null code returns "" before the switch, the same result as an unknown code, so the
        // label alone cannot tell a missing code from an unrecognised one.
        if (!turu.HasValue) return "";
        // The codes are sparse, with gaps such as 3, 4 or 100, and every gap returns "". This is
        // the only method here that takes short?, so a nullable Turu column can be passed straight
        // in.
        switch (turu.Value)
        {
            case 1:
                return "Nakit Tahsilat";
            case 2:
                return "Kredi Kartı Tahsilatı";
            case 5:
                return "Yemek Çeki Tahsilatı";
            case 6:
                return "Cari Alacak Fişi";
            case 10:
                return "Nakit Cari Hesap Ödemesi";
            case 11:
                return "Kredi Kartı İle Ödeme";
            case 12:
                return "Çek İle Ödeme";
            case 16:
                return "Cari Borç Fişi";
            case 21:
                return "Alım Faturası";
            case 22:
                return "Müstahsil Makbuzu";
            case 23:
                return "Toptan Satış İade Faturası";
            case 24:
                return "Alınan Hizmet Faturası";
            case 25:
                return "Alınan Serbest Meslek Makbuzu";
            case 26:
                return "Alım İade faturası";
            case 27:
                return "Perakande Satış Fişi";
            case 28:
                return "Toptan Satış Faturası";
            case 29:
                return "Verilen Hizmet Faturası";
            case 30:
                return "Kesilen Serbest Meslek Makbuzu";
            case 38:
                return "Dekont Fişi";
            case 39:
                return "Kooperatif Tahsilatı";
            case 40:
                return "İstasyon Veresiye Fişi";
            case 41:
                return "Demirbaş Alım Belgesi";
            case 44:
                return "Akreditif Ödemesi";
            case 45:
                return "Demirbaş Satış Belgesi";
            case 48:
                return "Satış İrsaliyesi Ödemeli";
            case 49:
                return "Veresiye Fişi Ödemeli";
            case 61:
                return "Çek Giriş Bordrosu (Müşteri Çeki)";
            case 62:
                return "Çek Çıkış Bordrosu (Borç Çeki)";
            case 63:
                return "Çek İade Bordrosu Müşteri Çeki İşlem";
            case 64:
                return "Çek İade Bordrosu Borç Çeki İşlem";
            case 65:
                return "Senet Giriş Bordrosu (Müşteri Senedi)";
            case 66:
                return "Senet Çıkış Bordrosu (Borç Senedi)";
            case 67:
                return "Senet İade Bordrosu Müşteri Senedi İşlem";
            case 68:
                return "Senet İade Bordrosu Borç Senedi İşlem";
            case 69:
                return "Çek İade Bordrosu Ciro Çeki İşlem";
            case 71:
                return "Gelen Havale";
            case 72:
                return "Gelen Eft";
            case 73:
                return "Gönderilen Havale";
            case 74:
                return "Gönderilen Eft";
            case 75:
                return "Dbs Hesaba Geçme (Fatura Tahsilatı)";
            case 76:
                return "Dbs Ödeme Çıkış (Fatura Ödemesi)";
            case 77:
                return "Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..";
            case 78:
                return "Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Devirden Giriş Fişi";
            case 91:
                return "Virman Fişi";
            case 92:
                return "Planlanan Ödeme Fişi";
            case 261:
                return "Sözleşme Kaydı";
            case 262:
                return "Sözleşme Diğer Alacaklar";
            case 318:
                return "Dental Tedavi Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Forwards the code unchanged, so the bank voucher labels come only from ErpDocumentLabels.
    /// </summary>
    public static string BankaFisi_Turu_SozelGetir(short turu) => ErpDocumentLabels.BankaFisi_Turu_SozelGetir(turu);

    public static string KasaFisi_Turu_SozelGetir(short turu) => ErpDocumentLabels.KasaFisi_Turu_SozelGetir(turu);

    /// <summary>
    /// Only codes 1 to 4, 90, 91 and 99 have labels; for example, 5 or 98 returns "".
    /// </summary>
    public static string MuhasebeFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Mahsup Fişi";
            case 2:
                return "Tahsil Fişi";
            case 3:
                return "Tediye Fişi";
            case 4:
                return "Özel Fiş";
            case 90:
                return "Açılış Fişi";
            case 91:
                return "Virman Fişi";
            case 99:
                return "Kapanış Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Invoice and material voucher labels also come entirely from ErpDocumentLabels, so changes to
    /// them belong there.
    /// </summary>
    public static string Fatura_Turu_SozelGetir(short turu) => ErpDocumentLabels.Fatura_Turu_SozelGetir(turu);

    public static string MalzemeFisi_Turu_SozelGetir(short turu) => ErpDocumentLabels.MalzemeFisi_Turu_SozelGetir(turu);
}
