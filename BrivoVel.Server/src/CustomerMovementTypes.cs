/*
 * Provides one T-SQL CASE fragment that labels h.Turu movement codes on the server. It is inserted
 * verbatim into query text, so the enclosing query must alias its table as h. It covers more codes
 * than CustomerMovementReceiptTypes.Type, including 261, 262 and 318.
 */
namespace BrivoVel.Server
{
    internal static class CustomerMovementTypes
    {
        /// <summary>
        /// Codes 3, 4, 7–9, 13–15, 17–20, 46, 47, 50, 70, 80 and 81 are listed with N'', so they
        /// give the same empty label as the ELSE branch. A NULL Turu matches no WHEN and also
        /// yields N''. Where the two fragments overlap, a row's label depends on which one the
        /// query embeds. Turu 3 gives N'Çek Tahsilat Bordrosu' from the receipt fragment but N''
        /// here. Turu 22 gives N'' there but N'Müstahsil Makbuzu' here.
        /// </summary>
        internal const string Sql =
            @"CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END";

    }
}
