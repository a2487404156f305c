/*
 * Builds the SQL text for a set of report queries, keyed by name, from the document types and date
 * range in the filter given to the constructor. Queries assembles totals, monthly series,
 * rankings, currency breakdowns, order and quote rates, and six per-month activity counts. It
 * stitches in WHERE clauses from the private helper methods. Those helpers write the company and
 * the dates as quoted placeholders inside CONVERT calls. Queries rewrites these into bare
 * @company, @from and @until parameters in one pass, then hands the map to
 * SalesReportSql.AlignDispatch. Header amounts of types 3 and 13 are negated, so they subtract
 * from the sums.
 */
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server;

/// <summary>
/// Holds the filter and the two fixed type lists. Each call to Queries builds a fresh map from
/// them, so the filter is read when the queries are built, not when the object is constructed.
/// </summary>
internal sealed class SalesDispatchConsoleSql
{
    /// <summary>
    /// Signed line net used by the detail-level queries: Net times GirisCikisKodu times -1. A line
    /// with Net 250 and GirisCikisKodu -1 adds 250, and the same line with GirisCikisKodu 1
    /// subtracts 250.
    /// </summary>
    private const string SatisDetayNetSql = "BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu*-1";
    // Satış başlığı Net tutarı: iade (3,13) EKSİ.
    private const string SatisBaslikNetSql = "(ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)";

    /// <summary>
    /// Supplies the selected document types (Types) and the From and To days; every sales filter in
    /// this class reads it.
    /// </summary>
    private readonly SalesDispatchConsoleFilter consoleFilter;
    /// <summary>
    /// Type codes counted by Aktivite3. Code 9 is also in SatisIrsaliyeTurleri, so a type-9
    /// Belgeler row is counted in both Aktivite2 and Aktivite3.
    /// </summary>
    private readonly int[] SatisFaturaTurleri;
    /// <summary>
    /// Type codes counted by Aktivite2; they only feed an IN list, so their order has no effect.
    /// </summary>
    private readonly int[] SatisIrsaliyeTurleri;
    public SalesDispatchConsoleSql(SalesDispatchConsoleFilter filter)
    {
        consoleFilter = filter;
        SatisFaturaTurleri = new int[] { 7, 8, 9 };
        SatisIrsaliyeTurleri = new int[] { 9, 18, 17, 13 };
    }

    // Boş = -999 (hiç belge türü yok).
    private string SatisBelgeTuruInSql()
    {
        // With Types {7, 8} this returns "7,8", giving IN (7,8). The same list is tested against
        // headers and against detail rows, so both must carry the same codes.
        if (consoleFilter.Types.Length > 0)
        {
            return string.Join(",", consoleFilter.Types);
        }

        return "-999";
    }

    private static string TarihSql(DateTime date, bool end)
    {
        return end ? "@until" : "@from";
    }

    internal Dictionary<string, string> Queries()
    {
        // The DateOnly bounds become midnight DateTime values, which the filter helpers pass on to
        // TarihSql.
        DateTime from = consoleFilter.From.ToDateTime(TimeOnly.MinValue);
        // until is the only bound TopStok uses. Its stock is the sum of AnaMiktari*GirisCikisKodu
        // over all BelgeDetaylari rows of the item dated before @until, with no start date.
        // StokTutar multiplies that by the latest Net/AnaMiktari of a type 1 or 11 line. NULLIF
        // turns a zero quantity into NULL, and ISNULL then gives 0.
        DateTime until = consoleFilter.To.ToDateTime(TimeOnly.MinValue);
        // Header-level entries negate Net for types 3 and 13 inline, using the same text as
        // SatisBaslikNetSql, so changing the sign rule means editing every inline copy.
        // SiparisAylik, SatisAylik and SatisKar group by MONTH alone, so a range spanning two
        // years merges equal months. SiparisKarsilama, TeklifKabul and AktiviteCiro group by year
        // and month. Missing category, group, Plasiyer or Il names show as 'Tanımsız', and a
        // missing SektorKodu shows as -1.
        var sqlMap = new Dictionary<string, string>
        {
            ["SiparisAylik"] = "SELECT [Ay]=MONTH(Belgeler.Tarih), [Adet]=COUNT(DISTINCT Belgeler.BelgeId) FROM " + SatisBelgeKaynakSql() + " Belgeler WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY MONTH(Belgeler.Tarih) ORDER BY MONTH(Belgeler.Tarih)",
            ["SatisAylik"] = "SELECT [Ay]=MONTH(Belgeler.Tarih), [Tutar]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) FROM " + SatisBelgeKaynakSql() + " Belgeler WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY MONTH(Belgeler.Tarih) ORDER BY MONTH(Belgeler.Tarih)",
            ["SatisKar"] = "SELECT [Ay]=MONTH(B.Tarih), [Satis]=SUM(ISNULL(B.Net,0)*BD.GirisCikisKodu*-1), [Maliyet]=SUM(ISNULL(BD.Net,0)*BD.GirisCikisKodu) " +
                "FROM BelgeDetaylari BD INNER JOIN " + SatisBelgeKaynakSql() + " B ON BD.BelgeId=B.BelgeId AND BD.Turu=B.Turu " +
                "WHERE B.SirketKodu='@company' AND B.Durumu=0 AND BD.Turu IN (" + SatisBelgeTuruInSql() + ") AND B.Tarih>=CONVERT(datetime,'" + TarihSql(from, false) + "',103) AND B.Tarih<=CONVERT(datetime,'" + TarihSql(until, true) + "',20) GROUP BY MONTH(B.Tarih) ORDER BY MONTH(B.Tarih)",
            ["Kategori"] = "SELECT TOP 12 [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [Tutar]=SUM(" + SatisDetayNetSql + ") FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE " + BelgeDetaySatisFiltreSql(from, until) + " GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(" + SatisDetayNetSql + ") DESC",
            ["Sektor"] = "SELECT [SektorKodu]=ISNULL(Cariler.SektorKodu,-1), [Tutar]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) FROM " + SatisBelgeKaynakSql() + " Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY ISNULL(Cariler.SektorKodu,-1) ORDER BY SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) DESC",
            ["Plasiyer"] = "SELECT TOP 12 [Plasiyer]=ISNULL(Plasiyer.Adi,'Tanımsız'), [Tutar]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) FROM " + SatisBelgeKaynakSql() + " Belgeler LEFT JOIN Plasiyer ON Belgeler.PlasiyerId=Plasiyer.PlasiyerId WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY Plasiyer.Adi ORDER BY SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) DESC",
            ["TopMalzeme"] = "SELECT TOP 100 [Kodu]=Malzemeler.Kodu, [Malzeme]=Malzemeler.Adi, [Miktar]=SUM(BelgeDetaylari.Miktar*BelgeDetaylari.GirisCikisKodu*-1), [TutarTL]=SUM(" + SatisDetayNetSql + "), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE " + BelgeDetaySatisFiltreSql(from, until) + " GROUP BY Malzemeler.Kodu, Malzemeler.Adi ORDER BY SUM(" + SatisDetayNetSql + ") DESC",
            ["TopCari"] = "SELECT TOP 100 [Kodu]=Cariler.Kodu, [Cari]=Cariler.Adi, [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId), [UrunSayisi]=" + CariUrunSayisiAltSql(from, until) + ", [TutarTL]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) FROM " + SatisBelgeKaynakSql() + " Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY Cariler.CariId, Cariler.Kodu, Cariler.Adi ORDER BY SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) DESC",
            ["Top10CariPay"] = "SELECT TOP 10 [Cari]=Cariler.Adi, [TutarTL]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) FROM " + SatisBelgeKaynakSql() + " Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY Cariler.CariId, Cariler.Adi ORDER BY SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) DESC",
            ["TopFatura"] = "SELECT TOP 100 [Tarih]=Belgeler.Tarih, [No]=Belgeler.No, [BelgeNo]=Belgeler.BelgeNo, [Cari]=(SELECT TOP 1 Adi FROM Cariler WHERE CariId=Belgeler.CariId), [TutarTL]=(ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END), [DovizTutar]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)>1 THEN ISNULL(Belgeler.DovizGenelToplam,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END ELSE 0 END, [Doviz]=(SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru) FROM " + SatisBelgeKaynakSql() + " Belgeler WHERE " + SatisBelgeFiltreSql(from, until) + " ORDER BY (ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END) DESC",
            ["TopStok"] = "SELECT TOP 100 [Kodu]=Malzemeler.Kodu, [Malzeme]=Malzemeler.Adi, [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), " +
                "[Stok]=(SELECT SUM(AnaMiktari*GirisCikisKodu) FROM BelgeDetaylari WHERE MalzemeId=Malzemeler.MalzemeId AND Tarih<=CONVERT(datetime,'" + TarihSql(until, true) + "',20)), " +
                "[Birim]=Malzemeler.Brm1, " +
                "[StokTutar]=(SELECT SUM(AnaMiktari*GirisCikisKodu) FROM BelgeDetaylari WHERE MalzemeId=Malzemeler.MalzemeId AND Tarih<=CONVERT(datetime,'" + TarihSql(until, true) + "',20)) * ISNULL((SELECT TOP 1 Net/NULLIF(AnaMiktari,0) FROM BelgeDetaylari WHERE MalzemeId=Malzemeler.MalzemeId AND Turu IN (1,11) ORDER BY Tarih DESC),0) " +
                "FROM Malzemeler WHERE Malzemeler.SirketKodu='@company' AND Malzemeler.Turu NOT IN (4,5) ORDER BY (SELECT SUM(AnaMiktari*GirisCikisKodu) FROM BelgeDetaylari WHERE MalzemeId=Malzemeler.MalzemeId AND Tarih<=CONVERT(datetime,'" + TarihSql(until, true) + "',20)) DESC",
            ["DovizOzet"] = BelgeDovizKirilimSql(SatisBelgeFiltreSql(from, until), iadeDus: true, fromKaynak: SatisBelgeKaynakSql()),
            ["DovizOzetAlis"] = BelgeDovizKirilimSql(AlisBelgeFiltreSql(from, until)),
            // Sipariş karşılama: gerçekleşen ana miktar, sipariş ana miktarıyla sınırlanır (min(ger,sip)).
            ["SiparisKarsilama"] = "SELECT [Yil]=YEAR(SD.Tarih), [Ay]=MONTH(SD.Tarih), " +
                "[SiparisTutar]=SUM(ISNULL(SD.Net,0)), " +
                "[KarsilananTutar]=SUM(ISNULL(SD.Net,0)*CASE WHEN ISNULL(SD.AnaMiktari,0)=0 THEN 0 ELSE (CASE WHEN ISNULL(SD.GerceklesenAnaMiktar,0)>ISNULL(SD.AnaMiktari,0) THEN ISNULL(SD.AnaMiktari,0) ELSE ISNULL(SD.GerceklesenAnaMiktar,0) END)/ISNULL(SD.AnaMiktari,0) END) " +
                "FROM SiparisDetaylari SD " +
                "WHERE " + SiparisDetayFiltreSql(from, until) + " GROUP BY YEAR(SD.Tarih), MONTH(SD.Tarih) ORDER BY YEAR(SD.Tarih), MONTH(SD.Tarih)",
            ["TeklifKabul"] = "SELECT [Yil]=YEAR(Teklifler.Tarih), [Ay]=MONTH(Teklifler.Tarih), [Toplam]=COUNT(*), [Kabul]=SUM(CASE WHEN Teklifler.GerceklesmeDurumu IN (1,3,4) THEN 1 ELSE 0 END) FROM Teklifler WHERE " + TeklifFiltreSql(from, until) + " GROUP BY YEAR(Teklifler.Tarih), MONTH(Teklifler.Tarih) ORDER BY YEAR(Teklifler.Tarih), MONTH(Teklifler.Tarih)",
            ["IlIlceToplam"] = "SELECT TOP 20 [Il]=ISNULL(Cariler.Il,'Tanımsız'), [Ilce]=ISNULL(Cariler.Ilce,''), [TutarTL]=SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)), [NoktaSayisi]=COUNT(DISTINCT Cariler.CariId), [UrunSayisi]=" + IlIlceUrunSayisiAltSql(from, until) + ", [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM " + SatisBelgeKaynakSql() + " Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY Cariler.Il, Cariler.Ilce ORDER BY SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) DESC",
            ["MalzemeGrupToplam"] = "SELECT TOP 20 [Grup]=ISNULL((SELECT TOP 1 Adi FROM MalzemeGruplari WHERE GrupKodu=Malzemeler.GrupKodu AND SirketKodu='@company'),'Tanımsız'), [TutarTL]=SUM(" + SatisDetayNetSql + "), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [UrunSayisi]=COUNT(DISTINCT Malzemeler.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE " + BelgeDetaySatisFiltreSql(from, until) + " GROUP BY Malzemeler.GrupKodu ORDER BY SUM(" + SatisDetayNetSql + ") DESC",
            ["KategoriDetay"] = "SELECT [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [Net]=SUM(" + SatisDetayNetSql + "), [KdvHaric]=SUM(ISNULL(BelgeDetaylari.Brut, BelgeDetaylari.Net)*BelgeDetaylari.GirisCikisKodu*-1), [KdvDahil]=SUM(ISNULL(BelgeDetaylari.GenelTutar,0)*BelgeDetaylari.GirisCikisKodu*-1), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [UrunSayisi]=COUNT(DISTINCT Malzemeler.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE " + BelgeDetaySatisFiltreSql(from, until) + " GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(" + SatisDetayNetSql + ") DESC",
            ["AcikSiparis"] = "SELECT [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [SiparisTutar]=SUM(ISNULL(SD.Net,0)*CASE WHEN ISNULL(SD.AnaMiktari,0)=0 THEN 1 ELSE 1-(CASE WHEN ISNULL(SD.GerceklesenAnaMiktar,0)>ISNULL(SD.AnaMiktari,0) THEN ISNULL(SD.AnaMiktari,0) ELSE ISNULL(SD.GerceklesenAnaMiktar,0) END)/ISNULL(SD.AnaMiktari,0) END), [NoktaSayisi]=COUNT(DISTINCT S.CariId), [UrunSayisi]=COUNT(DISTINCT SD.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT S.SiparisId) FROM SiparisDetaylari SD INNER JOIN Siparisler S ON SD.SiparisId=S.SiparisId INNER JOIN Malzemeler ON SD.MalzemeId=Malzemeler.MalzemeId WHERE " + AcikSiparisDetayFiltreSql() + " GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(ISNULL(SD.Net,0)) DESC",
            ["SatisBelgeAdet"] = "SELECT COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu WHERE " + BelgeDetaySatisFiltreSql(from, until),
            ["SatisNetToplam"] = "SELECT SUM(" + SatisDetayNetSql + ") FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu WHERE " + BelgeDetaySatisFiltreSql(from, until),
            ["SatisNoktaSayisi"] = "SELECT COUNT(DISTINCT Belgeler.CariId) FROM " + SatisBelgeKaynakSql() + " Belgeler WHERE " + SatisBelgeFiltreSql(from, until) + " AND Belgeler.CariId IS NOT NULL",
            ["SatisUrunSayisi"] = "SELECT COUNT(DISTINCT BelgeDetaylari.MalzemeId) FROM BelgeDetaylari INNER JOIN " + SatisBelgeKaynakSql() + " Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId AND BelgeDetaylari.Turu=Belgeler.Turu WHERE " + BelgeDetaySatisFiltreSql(from, until) + " AND BelgeDetaylari.MalzemeId IS NOT NULL",
            ["AlisNoktaSayisi"] = "SELECT COUNT(DISTINCT Belgeler.CariId) FROM Belgeler WHERE " + AlisBelgeFiltreSql(from, until) + " AND Belgeler.CariId IS NOT NULL",
            ["AlisUrunSayisi"] = "SELECT COUNT(DISTINCT BelgeDetaylari.MalzemeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId WHERE " + BelgeDetayAlisFiltreSql(from, until) + " AND BelgeDetaylari.MalzemeId IS NOT NULL",
            ["AlisBelgeAdet"] = "SELECT COUNT(*) FROM Belgeler WHERE " + AlisBelgeFiltreSql(from, until) + " AND Belgeler.Turu IN(1,2,3,4)",
            ["AlisNetToplam"] = "SELECT SUM(ISNULL(Net,0)) FROM Belgeler WHERE " + AlisBelgeFiltreSql(from, until) + " AND Belgeler.Turu IN(1,2,3,4)",
            ["AktiviteCiro"] = "SELECT YEAR(Tarih) Yil,MONTH(Tarih) Ay,SUM((ISNULL(Belgeler.Net,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)) Ciro FROM " + SatisBelgeKaynakSql() + " Belgeler WHERE " + SatisBelgeFiltreSql(from, until) + " GROUP BY YEAR(Tarih),MONTH(Tarih)",
        };
        // Each tuple gives the date expression, the table and the WHERE clause for one activity
        // count. The CariGorusmeToplantiZiyaretler and CrmMusteriGorusme date expressions repeat
        // the ISNULL fallbacks of their filters, so grouping and filtering see the same date.
        var activityTables = new[]
        {
            (tarih: "Teklifler.Tarih", tablo: "Teklifler", filtre: TeklifFiltreSql(from, until)),
            (tarih: "Siparisler.Tarih", tablo: "Siparisler", filtre: SiparisFiltreSql(from, until)),
            (tarih: "Belgeler.Tarih", tablo: "Belgeler", filtre: SatisBelgeTuruFiltreSql(from, until, SatisIrsaliyeTurleri)),
            (tarih: "Belgeler.Tarih", tablo: "Belgeler", filtre: SatisBelgeTuruFiltreSql(from, until, SatisFaturaTurleri)),
            (tarih: "ISNULL(CariGorusmeToplantiZiyaretler.Baslangic,CariGorusmeToplantiZiyaretler.EklemeZamani)", tablo: "CariGorusmeToplantiZiyaretler", filtre: ZiyaretFiltreSql(from, until)),
            (tarih: "ISNULL(CrmMusteriGorusme.GorusZamani,CrmMusteriGorusme.Tarih)", tablo: "CrmMusteriGorusme", filtre: CrmGorusmeFiltreSql(from, until)),
        };
        // Keys come from array position: Aktivite0 is Teklifler, 1 is Siparisler, 2 and 3 are the
        // two Belgeler type lists, 4 is CariGorusmeToplantiZiyaretler and 5 is CrmMusteriGorusme.
        // Reordering the array renames the series.
        for (var a = 0; a < activityTables.Length; a++)
        {
            // Counts rows per year and month; a month with no rows yields no result row rather
            // than a zero.
            sqlMap["Aktivite" + a] = $"SELECT YEAR({activityTables[a].tarih}) Yil,MONTH({activityTables[a].tarih}) Ay,COUNT(*) Adet FROM {activityTables[a].tablo} WHERE {activityTables[a].filtre} GROUP BY YEAR({activityTables[a].tarih}),MONTH({activityTables[a].tarih})";
        }
        // Rewrites placeholders in every query. SirketKodu='@company' becomes SirketKodu=@company,
        // and CONVERT(datetime,'@from',103) becomes @from. B.Tarih<=CONVERT(datetime,'@until',20)
        // becomes B.Tarih<@until, which makes the upper bound strict. Matching is textual, so a
        // placeholder written with another style code, other spacing or another comparison stays a
        // quoted literal.
        return SalesReportSql.AlignDispatch(sqlMap.ToDictionary(x => x.Key, x => x.Value.Replace("'" + "@company" + "'", "@company").Replace("CONVERT(datetime,'@from',103)", "@from").Replace("<=CONVERT(datetime,'@until',20)", "<" + "@until")));
    }

    /// <summary>
    /// Open order lines, with no date bound. Orders must be undeleted, with GerceklesmeDurumu NULL
    /// or below 2. Lines must be Turu 2, with nonzero GirisCikisKodu, not KalemSevkIptal, and
    /// GerceklesenAnaMiktar below AnaMiktari. AcikSiparis values the remaining share: Net 1000,
    /// AnaMiktari 10 and GerceklesenAnaMiktar 4 give 1000*(1-4/10)=600, and a zero AnaMiktari keeps
    /// the full Net. Categories are ordered by full SD.Net, not by that share.
    /// </summary>
    private string AcikSiparisDetayFiltreSql()
    {
        return "S.SirketKodu='@company' AND (S.Durumu IS NULL OR S.Durumu=0) AND (S.GerceklesmeDurumu IS NULL OR S.GerceklesmeDurumu<2) AND SD.Turu=2 AND ISNULL(SD.GirisCikisKodu,0)<>0 AND (SD.KalemSevkIptal IS NULL OR SD.KalemSevkIptal=0) AND (ISNULL(SD.AnaMiktari,0)=0 OR ISNULL(SD.GerceklesenAnaMiktar,0)<ISNULL(SD.AnaMiktari,0))";
    }

    /// <summary>
    /// Order-line filter for SiparisKarsilama. Unlike the open-order filter, it keeps fully
    /// realised lines and bounds SD.Tarih. With Net 1000 and AnaMiktari 10, a GerceklesenAnaMiktar
    /// of 12 is capped at 10 and counts 1000, 4 counts 400, and a zero AnaMiktari counts 0.
    /// </summary>
    private string SiparisDetayFiltreSql(DateTime bas, DateTime bit)
    {
        return "SD.SirketKodu='@company' AND SD.Turu=2 AND ISNULL(SD.GirisCikisKodu,0)<>0 AND (SD.KalemSevkIptal IS NULL OR SD.KalemSevkIptal=0) AND SD.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND SD.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Siparisler headers of Turu 2 that are not deleted, counted by Aktivite1.
    /// </summary>
    private string SiparisFiltreSql(DateTime bas, DateTime bit)
    {
        return "Siparisler.SirketKodu='@company' AND Siparisler.Turu=2 AND (Siparisler.Durumu IS NULL OR Siparisler.Durumu=0) AND Siparisler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Siparisler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Only called with the two fixed arrays, which are never empty, so the IN list always has
    /// values.
    /// </summary>
    private string BelgeTuruFiltreSql(int[] turler)
    {
        return string.Join(",", turler);
    }

    /// <summary>
    /// Header filter for the activity counts by a fixed type list. Unlike SatisBelgeFiltreSql, it
    /// ignores the filter's Types and requires no detail row.
    /// </summary>
    private string SatisBelgeTuruFiltreSql(DateTime bas, DateTime bit, int[] turler)
    {
        return "Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND Belgeler.Turu IN (" + BelgeTuruFiltreSql(turler) + ") AND Belgeler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Belgeler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Rows are dated by Baslangic, falling back to EklemeZamani when it is NULL.
    /// </summary>
    private string ZiyaretFiltreSql(DateTime bas, DateTime bit)
    {
        return "CariGorusmeToplantiZiyaretler.SirketKodu='@company' AND ISNULL(CariGorusmeToplantiZiyaretler.Baslangic, CariGorusmeToplantiZiyaretler.EklemeZamani)>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND ISNULL(CariGorusmeToplantiZiyaretler.Baslangic, CariGorusmeToplantiZiyaretler.EklemeZamani)<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// The company test runs through Cariler. A row with no CariId passes, and otherwise the linked
    /// Cariler row must have the company's SirketKodu.
    /// </summary>
    private string CrmGorusmeFiltreSql(DateTime bas, DateTime bit)
    {
        return "ISNULL(CrmMusteriGorusme.GorusZamani, CrmMusteriGorusme.Tarih)>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND ISNULL(CrmMusteriGorusme.GorusZamani, CrmMusteriGorusme.Tarih)<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20) AND (CrmMusteriGorusme.CariId IS NULL OR EXISTS(SELECT 1 FROM Cariler C WHERE C.CariId=CrmMusteriGorusme.CariId AND C.SirketKodu='@company'))";
    }

    /// <summary>
    /// Teklifler of Turu 2 that are not deleted; this filter serves both TeklifKabul and Aktivite0.
    /// </summary>
    private string TeklifFiltreSql(DateTime bas, DateTime bit)
    {
        return "Teklifler.SirketKodu='@company' AND Teklifler.Turu=2 AND (Teklifler.Durumu IS NULL OR Teklifler.Durumu=0) AND Teklifler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Teklifler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Alis header filter for types 1, 2, 3, 4 and 6. AlisBelgeAdet and AlisNetToplam narrow it to
    /// types 1 to 4, so type 6 counts in AlisNoktaSayisi and DovizOzetAlis but not in those two.
    /// These amounts carry no sign rule.
    /// </summary>
    private string AlisBelgeFiltreSql(DateTime bas, DateTime bit)
    {
        return "Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND Belgeler.Turu IN (1,2,3,4,6) AND Belgeler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Belgeler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    // Belge dövizi kırılımı: iade = işaret -1.
    private static string BelgeDovizKirilimSql(string belgeFiltre, bool iadeDus = false, string fromKaynak = null)
    {
        // With iadeDus, amounts use the signed header net; otherwise they use the raw Net, as
        // DovizOzetAlis does.
        string tutar = iadeDus ? SatisBaslikNetSql : "ISNULL(Belgeler.Net,0)";
        // The currency total follows the same sign rule as tutar, so the two columns of a row
        // agree in sign.
        string dovizTutar = iadeDus
            ? "(ISNULL(Belgeler.DovizGenelToplam,0)*CASE WHEN Belgeler.Turu IN (3,13) THEN -1 ELSE 1 END)"
            : "ISNULL(Belgeler.DovizGenelToplam,0)";
        // A given source is aliased Belgeler so the shared column names still resolve. DovizOzet
        // passes SalesReportHeaders, while DovizOzetAlis passes nothing and reads Belgeler.
        string kaynak = string.IsNullOrEmpty(fromKaynak) ? "Belgeler" : fromKaynak + " Belgeler";
        // Returns one row per DovizTuru. A NULL, 0 or 1 type is labelled TL, with Tutar as the net
        // sum. Any higher type shows its MerkezBankasıKodu ('?' if absent) with the currency
        // total, while TlKarsilik is always the net sum. NULL, 0 and 1 are separate groups, so
        // each can give its own TL row. HAVING drops groups whose absolute sums are both zero, and
        // TL rows sort first.
        return "SELECT [DovizKodu]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN 'TL' ELSE ISNULL((SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru),'?') END, " +
            "[Tutar]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN SUM(" + tutar + ") ELSE SUM(" + dovizTutar + ") END, [TlKarsilik]=SUM(" + tutar + ") " +
            "FROM " + kaynak + " WHERE " + belgeFiltre + " GROUP BY Belgeler.DovizTuru HAVING SUM(ABS(" + tutar + "))>0 OR SUM(ABS(" + dovizTutar + "))>0 ORDER BY CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN 0 ELSE 1 END, Belgeler.DovizTuru";
    }

    /// <summary>
    /// Row source for every header-level sales query, always aliased Belgeler or B; the Alis
    /// queries read Belgeler directly.
    /// </summary>
    private string SatisBelgeKaynakSql()
    {
        return "SalesReportHeaders";
    }

    /// <summary>
    /// The header's Turu must be in Types. EXISTS also requires a BelgeDetaylari row of the same
    /// BelgeId and Turu, for the company, with nonzero GirisCikisKodu. A header without such a line
    /// is left out. With empty Types, both IN lists become IN (-999).
    /// </summary>
    private string SatisBelgeFiltreSql(DateTime bas, DateTime bit)
    {
        return "Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND Belgeler.Turu IN (" + SatisBelgeTuruInSql() + ") AND EXISTS(SELECT 1 FROM BelgeDetaylari BD WHERE BD.BelgeId=Belgeler.BelgeId AND BD.Turu=Belgeler.Turu AND BD.SirketKodu='@company' AND ISNULL(BD.GirisCikisKodu,0)<>0 AND BD.Turu IN (" + SatisBelgeTuruInSql() + ")) AND Belgeler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Belgeler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Detail-level filter used with SatisDetayNetSql. The type test applies to the detail row, and
    /// lines with GirisCikisKodu 0 or NULL are dropped. Sums here can therefore differ from
    /// header-level sums over the same range.
    /// </summary>
    private string BelgeDetaySatisFiltreSql(DateTime bas, DateTime bit)
    {
        return "Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND BelgeDetaylari.SirketKodu='@company' AND ISNULL(BelgeDetaylari.GirisCikisKodu,0)<>0 AND BelgeDetaylari.Turu IN (" + SatisBelgeTuruInSql() + ") AND Belgeler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Belgeler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Alis lines of types 1 to 4, used only by AlisUrunSayisi; it has no detail company test and
    /// no GirisCikisKodu test.
    /// </summary>
    private string BelgeDetayAlisFiltreSql(DateTime bas, DateTime bit)
    {
        return "Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND BelgeDetaylari.Turu IN (1,2,3,4) AND Belgeler.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND Belgeler.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20)";
    }

    /// <summary>
    /// Correlated subquery for TopCari: counts distinct MalzemeId on the outer Cariler row's
    /// documents in the range. It applies the same company, Durumu and detail-type tests but no
    /// GirisCikisKodu test.
    /// </summary>
    private string CariUrunSayisiAltSql(DateTime bas, DateTime bit)
    {
        return "(SELECT COUNT(DISTINCT BD.MalzemeId) FROM BelgeDetaylari BD INNER JOIN " + SatisBelgeKaynakSql() + " B ON BD.BelgeId=B.BelgeId AND BD.Turu=B.Turu WHERE B.CariId=Cariler.CariId AND B.SirketKodu='@company' AND B.Durumu=0 AND BD.Turu IN (" + SatisBelgeTuruInSql() + ") AND B.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND B.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20))";
    }

    /// <summary>
    /// Correlated subquery for IlIlceToplam: counts distinct MalzemeId across all Cariler rows
    /// sharing the outer row's Il and Ilce. A NULL Il is matched as 'Tanımsız' and a NULL Ilce as
    /// '', the same values the outer SELECT shows.
    /// </summary>
    private string IlIlceUrunSayisiAltSql(DateTime bas, DateTime bit)
    {
        return "(SELECT COUNT(DISTINCT BD.MalzemeId) FROM BelgeDetaylari BD INNER JOIN " + SatisBelgeKaynakSql() + " B ON BD.BelgeId=B.BelgeId AND BD.Turu=B.Turu INNER JOIN Cariler CX ON B.CariId=CX.CariId WHERE ISNULL(CX.Il,'Tanımsız')=ISNULL(Cariler.Il,'Tanımsız') AND ISNULL(CX.Ilce,'')=ISNULL(Cariler.Ilce,'') AND B.SirketKodu='@company' AND B.Durumu=0 AND BD.Turu IN (" + SatisBelgeTuruInSql() + ") AND B.Tarih>=CONVERT(datetime,'" + TarihSql(bas, false) + "',103) AND B.Tarih<=CONVERT(datetime,'" + TarihSql(bit, true) + "',20))";
    }
}
