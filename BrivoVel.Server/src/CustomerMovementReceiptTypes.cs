/*
 * Holds two raw T-SQL CASE expressions that a query splices into its SQL text. They turn the
 * integer columns h.Turu and h.HareketModul into Turkish display labels on the database server.
 * Both fragments only work where the query aliases its source table as h.
 */
namespace BrivoVel.Server
{
    internal static class CustomerMovementReceiptTypes
    {
        /// <summary>
        /// Simple CASE on h.Turu. For example, Turu 21 gives N'Alım Faturası'. A NULL or unlisted
        /// code falls to ELSE and gives N'', as do the codes listed with N''. WHEN order does not
        /// affect the result, since no code appears twice.
        /// </summary>
        internal const string Type =
            @"CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 3 THEN N'Çek Tahsilat Bordrosu' WHEN 4 THEN N'Senet Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 13 THEN N'Senet İle Ödeme' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' ELSE N'' END";

        /// <summary>
        /// Same scheme for h.HareketModul, where 15 gives N'Mobil Satış' and 10 gives N''. The N
        /// prefix keeps the Turkish letters intact as nvarchar.
        /// </summary>
        internal const string Module =
            @"CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' ELSE N'' END";
    }
}
