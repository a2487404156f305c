/*
 * Turns numeric type codes into Turkish display labels, with one static switch per record kind:
 * invoices, current-account slips, cash slips, bank slips and cheque/note bordros. Each method has
 * its own code space, so the same number gives different labels in different methods; code 1, for
 * example, differs between the invoice and bank lookups. Only BankaFisi_Turu_SozelGetir falls back
 * to a generic label for positive unmapped codes. Every method returns an empty string for an
 * unmapped code that gets no fallback.
 */
namespace BrivoVel.Application.AccountingAudit;

public static class AccountingAuditNames
{
    /// <summary>
    /// Covers codes 1 to 10 with no gaps. Any other value, including 0 and negatives, returns an
    /// empty string, so the result cannot tell an unknown code from a blank label. The parameter is
    /// a non-nullable short, so a short? Turu column must be unwrapped or defaulted before the
    /// call.
    /// </summary>
    public static string Fatura_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Alım Faturası";
            case 2:
                return "Müstahsil Makbuzu";
            case 3:
                return "Toptan Satış İade Faturası";
            case 4:
                return "Alınan Hizmet Faturası";
            case 5:
                return "Alınan Serbest Meslek Makbuzu";
            case 6:
                return "Alım İade faturası";
            case 7:
                return "Perakende Satış Fişi";
            case 8:
                return "Toptan Satış Faturası";
            case 9:
                return "Verilen Hizmet Faturası";
            case 10:
                return "Kesilen Serbest Meslek Makbuzu";
            default:
                return "";
        }
    }

    /// <summary>
    /// Codes are sparse: 2, 6, 11, 16, 85, 90, 91 and 92. Gaps such as 1 or 3 return an empty
    /// string rather than a fallback.
    /// </summary>
    public static string CariFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 2:
                return "Kredi Kartı Tahsilatı";
            case 6:
                return "Cari Alacak Fişi";
            case 11:
                return "Kredi Kartı İle Ödeme";
            case 16:
                return "Cari Borç Fişi";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Devir Fişi";
            case 91:
                return "Virman Fişi";
            case 92:
                return "Planlanan Ödeme Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Maps a sparse set of codes from 1 to 91. Case 85 sits after 90 in the switch; order does not
    /// matter, because C# switch cases cannot overlap.
    /// </summary>
    public static string KasaFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Nakit Cari Tahsilat";
            case 2:
                return "Nakit Cari Ödeme";
            case 5:
                return "Muhtelif Giriş";
            case 20:
                return "Perakende Tahsilat Girişi";
            case 30:
                return "Çek Tahsilatı";
            case 31:
                return "Çek Ödeme";
            case 32:
                return "Senet Tahsilatı";
            case 34:
                return "Parçalı Senet Tahsilatı";
            case 35:
                return "Senet Ödeme";
            case 70:
                return "Banka Hesabtan Çekme";
            case 71:
                return "Banka Hesaba Yatırma";
            case 72:
                return "Kendi Kredi Kartı Borç Ödemesi";
            case 73:
                return "Kredi Kartından Nakit Avans";
            case 74:
                return "Kredi Girişi";
            case 80:
                return "Muhtelif Fiş";
            case 90:
                return "Kasa Devir Girişi";
            case 85:
                return "Kur Farkı Fişi";
            case 91:
                return "Virman Fişi";
            default:
                return "";
        }
    }

    /// <summary>
    /// Bank-slip codes run from 1 to 91 with gaps. 85, 90 and 91 reuse numbers that the cash and
    /// current-account lookups also map, and 70 and 71 share their labels with the cash lookup.
    /// </summary>
    public static string BankaFisi_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Gelen Havale";
            case 2:
                return "Gelen Eft";
            case 3:
                return "Gönderilen Havale";
            case 4:
                return "Gönderilen Eft";
            case 5:
                return "Hesaplar Arası Havale";
            case 6:
                return "Hesaplar Arası Eft";
            case 7:
                return "Kredi Kartı Visa Blokaj Çözülmesi";
            case 8:
                return "Kredi Kartından Nakit Avans";
            case 9:
                return "Kredi Girişi";
            case 10:
                return "Hesaptan Kredi Taksidi Ödeme";
            case 11:
                return "İşlem Fişi";
            case 13:
                return "Hesaptan Kredi Kartı Ödeme";
            case 14:
                return "Kredi Kartı İşlemi";
            case 22:
                return "Kredi Kartı Cari Pos Tahsilatı";
            case 38:
                return "Dekont Fişi";
            case 44:
                return "Akreditif Açılışı";
            case 47:
                return "Akreditif Ödemesi";
            case 51:
                return "Dbs Hesaba Geçme";
            case 52:
                return "Dbs Fatura Ödemesi";
            case 54:
                return "Bankadan Alınan Hizmet Faturası";
            case 58:
                return "Bankaya Toptan Satış Faturası";
            case 59:
                return "Bankaya Verilen Hizmet Faturası";
            case 61:
                return "Müşteri Çek Tahsili";
            case 62:
                return "Borç Çeki Ödeme";
            case 63:
                return "Müşteri Seneti Tahsili";
            case 64:
                return "Borç Senedi Ödeme";
            case 70:
                return "Banka Hesabtan Çekme";
            case 71:
                return "Banka Hesaba Yatırma";
            case 72:
                return "Personele Yapılan Ödemeler";
            case 73:
                return "Personelden Gelen Ödeme İadeleri";
            case 74:
                return "Personele Gönderilen Havale Eft";
            case 75:
                return "Personelden Gelen Havale Eft";
            case 85:
                return "Kur Farkı Fişi";
            case 90:
                return "Banka Devir Girişi";
            case 91:
                return "Hesaplar Arası Virman Fişi";
            default:
                // Unlike the other lookups, an unmapped positive code falls back to "Tür " plus
                // the number: 12 gives "Tür 12". Zero and negatives still give an empty string.
                return turu > 0 ? "Tür " + turu : "";
        }
    }

    /// <summary>
    /// Codes come in two mirrored blocks, 1 to 4 and 11 to 14. Values between them, such as 5 to
    /// 10, and any others return an empty string.
    /// </summary>
    public static string CekSenetBordro_Turu_SozelGetir(short turu)
    {
        switch (turu)
        {
            case 1:
                return "Çek Giriş Bordrosu (Müşteri Çeki)";
            case 2:
                return "Çek Çıkış Bordrosu (Borç Çeki)";
            case 3:
                return "Müşteri Çeki İşlem Bordrosu";
            case 4:
                return "Borç Çeki İşlem Bordrosu";
            case 11:
                return "Senet Giriş Bordrosu (Müşteri Senedi)";
            case 12:
                return "Senet Çıkış Bordrosu (Borç Senedi)";
            case 13:
                return "Müşteri Senedi İşlem Bordrosu";
            case 14:
                return "Borç Senedi İşlem Bordrosu";
            default:
                return "";
        }
    }
}
