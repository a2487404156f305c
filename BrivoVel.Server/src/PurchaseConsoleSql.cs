/*
 * Builds the SQL text for a purchase dashboard. Queries() returns a dictionary from result name to
 * query, and each query is assembled from the WHERE-fragment helpers below, which read the
 * captured PurchaseConsoleFilter for document types and warehouses. Dates and the company are
 * never embedded as values. The helpers write quoted placeholders such as '@company' and
 * CONVERT(datetime,'@from',103), and a last pass in Queries turns them into the bare references
 * @company, @from, @until and @stockFrom, which the executing command must bind. The warehouse
 * list enters through SqlXmlList.Rows("@warehouses").
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Xml.Linq;

namespace BrivoVel.Server;

/// <summary>
/// Holds no state besides the filter, so each Queries() call rebuilds every string from the
/// filter's current Types and Warehouses.
/// </summary>
internal sealed class PurchaseConsoleSql(PurchaseConsoleFilter filter)
{
    private static readonly DateTime StokDonemBasTarihi = new(1753, 1, 1);
    /// <summary>
    /// Header Turu codes for the Aktivite3 monthly count, passed to AlisBelgeTuruFiltreSql.
    /// </summary>
    private readonly int[] AlisFaturaTurleri = [1, 2, 4];
    /// <summary>
    /// Header Turu codes for the Aktivite2 monthly count, passed to AlisBelgeTuruFiltreSql.
    /// </summary>
    private readonly int[] AlisIrsaliyeTurleri = [1, 11, 12, 6];
    private const string AlisDetayNetSql = "BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu";
    /// <summary>
    /// Detail Turu codes whose absolute AnaMiktari is summed into DonemCikis in TopStok, so adding
    /// a code here changes days of cover for every material.
    /// </summary>
    private const string StokCikisTurleriSql = "7,8,18,23,25,27";
    /// <summary>
    /// Composite format string with {0} as the table alias. It averages only the non-null criteria:
    /// the numerator treats null as 0 and the divisor counts the non-null ones. For criteria 4, 5,
    /// null, null, 3 that is (4+5+0+0+3)/3 = 4.0. When all five are null, NULLIF turns the divisor
    /// into NULL, so the score is NULL rather than a division error.
    /// </summary>
    private const string TedarikciBelgePuanSql = "(CAST(ISNULL({0}.TedarikciDegerlendirmeKriter1,0) AS FLOAT)+CAST(ISNULL({0}.TedarikciDegerlendirmeKriter2,0) AS FLOAT)+CAST(ISNULL({0}.TedarikciDegerlendirmeKriter3,0) AS FLOAT)+CAST(ISNULL({0}.TedarikciDegerlendirmeKriter4,0) AS FLOAT)+CAST(ISNULL({0}.TedarikciDegerlendirmeKriter5,0) AS FLOAT))/NULLIF((CASE WHEN {0}.TedarikciDegerlendirmeKriter1 IS NOT NULL THEN 1 ELSE 0 END+CASE WHEN {0}.TedarikciDegerlendirmeKriter2 IS NOT NULL THEN 1 ELSE 0 END+CASE WHEN {0}.TedarikciDegerlendirmeKriter3 IS NOT NULL THEN 1 ELSE 0 END+CASE WHEN {0}.TedarikciDegerlendirmeKriter4 IS NOT NULL THEN 1 ELSE 0 END+CASE WHEN {0}.TedarikciDegerlendirmeKriter5 IS NOT NULL THEN 1 ELSE 0 END),0)";
    /// <summary>
    /// An empty Types array still yields a non-empty IN list, so the SQL parses. Rows then match
    /// only where Turu equals -999.
    /// </summary>
    private string AlisBelgeTuruInSql() => filter.Types.Length == 0 ? "-999" : string.Join(",", filter.Types);

    /// <summary>
    /// Returns null when no warehouse is selected. Every *AmbarFiltreSql and *AmbarExistsSql helper
    /// treats that as "no warehouse condition" and appends nothing.
    /// </summary>
    private string? AmbarKoduInSql() => filter.Warehouses.Length == 0 ? null : "SELECT value FROM " + SqlXmlList.Rows("@warehouses");

    /// <summary>
    /// Keys are the names the caller reads results by, so renaming a key or an alias column changes
    /// the result shape. Most queries draw on one of two filters. AlisBelgeFiltreSql qualifies
    /// whole documents, so Belgeler.Net totals include every line of a qualifying document.
    /// BelgeDetayAlisFiltreSql qualifies individual lines, so detail sums include only matching
    /// lines.
    /// </summary>
    internal Dictionary<string, string> Queries()
    {
        // From and To are taken at midnight. Their values never reach the SQL; TarihSql only
        // checks them against StokDonemBasTarihi to choose a placeholder name.
        var bas=filter.From.ToDateTime(TimeOnly.MinValue); var bit=filter.To.ToDateTime(TimeOnly.MinValue);
        // Correlated on the outer Malzemeler.MalzemeId, so it is valid only inside a query that
        // joins Malzemeler unaliased, as TopMalzeme does. It returns the AnaMiktari of the newest
        // inbound line (GirisCikisKodu>0), and BD2.ID breaks ties between lines on the same Tarih.
        var stokSonAlimMiktarSql="SELECT TOP 1 BD2.AnaMiktari FROM BelgeDetaylari BD2 INNER JOIN Belgeler B2 ON BD2.BelgeId=B2.BelgeId WHERE BD2.MalzemeId=Malzemeler.MalzemeId AND BD2.GirisCikisKodu>0 AND BD2.Turu IN (1,2,3,4,6,11) AND B2.Durumu=0 AND BD2.SirketKodu='@company'"+BelgeDetayAmbarFiltreSql("BD2")+" ORDER BY BD2.Tarih DESC, BD2.ID DESC";
        // Always "@stockFrom", because the sentinel date is passed in.
        var stokDonemBasSql=TarihSql(StokDonemBasTarihi,false);
        // After the final rewrite this reads DATEDIFF(day, @stockFrom,
        // DATEADD(second,-1,@until))+1, an inclusive day count. With @stockFrom = 1 March and
        // @until = 31 March 00:00, the last second is 30 March, DATEDIFF gives 29, and +1 gives
        // 30. A count of 0 becomes NULL through NULLIF, which keeps TopStok's division from
        // failing.
        var stokGunSql="NULLIF(CAST(DATEDIFF(day, CONVERT(datetime,'"+stokDonemBasSql+"',103), CONVERT(datetime,'"+TarihSql(bit,true)+"',20))+1 AS FLOAT),0)";
        // In TopStok, StokGunu is days of cover: Stok / (DonemCikis / days). With stock 50 and an
        // outflow of 300 over 30 days, that is 50/10 = 5. StokGunu is computed in a derived table
        // so the outer WHERE can filter on it. SatisKar rewrites the line filter onto the aliases
        // BD and B. Its Maliyet is net per unit, and it is 0 when the quantity sum is 0.
        // AlisBelgeAdet, AlisNetToplam and the Talepler filter use parameters directly; only the
        // warehouse condition of the first two depends on the rewrite.
        var queries=new Dictionary<string,string>{
            ["SiparisAylik"]="SELECT [Ay]=MONTH(Belgeler.Tarih), [Adet]=COUNT(DISTINCT Belgeler.BelgeId) FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY MONTH(Belgeler.Tarih) ORDER BY MONTH(Belgeler.Tarih)",
            ["SatisAylik"]="SELECT [Ay]=MONTH(Belgeler.Tarih), [Tutar]=SUM(ISNULL(Belgeler.Net,0)) FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY MONTH(Belgeler.Tarih) ORDER BY MONTH(Belgeler.Tarih)",
            ["SatisKar"]="SELECT [Yil]=YEAR(B.Tarih), [Ay]=MONTH(B.Tarih), [Satis]=SUM(ABS(BD.Net*BD.GirisCikisKodu)), [Maliyet]=CASE WHEN SUM(ABS(BD.AnaMiktari*BD.GirisCikisKodu))=0 THEN 0 ELSE SUM(ABS(BD.Net*BD.GirisCikisKodu))/SUM(ABS(BD.AnaMiktari*BD.GirisCikisKodu)) END FROM BelgeDetaylari BD INNER JOIN Belgeler B ON BD.BelgeId=B.BelgeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit).Replace("BelgeDetaylari.","BD.").Replace("Belgeler.","B.")+" AND BD.GirisCikisKodu>0 GROUP BY YEAR(B.Tarih), MONTH(B.Tarih) ORDER BY YEAR(B.Tarih), MONTH(B.Tarih)",
            ["Kategori"]="SELECT TOP 12 [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [Tutar]=SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit)+" GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) DESC",
            ["Sektor"]="SELECT [SektorKodu]=ISNULL(Cariler.SektorKodu,-1), [Tutar]=SUM(ISNULL(Belgeler.Net,0)) FROM Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY ISNULL(Cariler.SektorKodu,-1) ORDER BY SUM(ISNULL(Belgeler.Net,0)) DESC",
            ["Plasiyer"]="SELECT TOP 12 [Plasiyer]=ISNULL(Cariler.Adi,'Tanımsız'), [Tutar]=SUM(ISNULL(Belgeler.Net,0)) FROM Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY Cariler.Adi ORDER BY SUM(ISNULL(Belgeler.Net,0)) DESC",
            ["TopMalzeme"]="SELECT TOP 100 [Kodu]=Malzemeler.Kodu, [Malzeme]=Malzemeler.Adi, [Miktar]=SUM(BelgeDetaylari.Miktar*BelgeDetaylari.GirisCikisKodu), [TutarTL]=SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu), [SonAlisTarih]=(SELECT MAX(BD2.Tarih) FROM BelgeDetaylari BD2 INNER JOIN Belgeler B2 ON BD2.BelgeId=B2.BelgeId WHERE BD2.MalzemeId=Malzemeler.MalzemeId AND BD2.GirisCikisKodu>0 AND BD2.Turu IN (1,2,3,4,6,11) AND B2.Durumu=0 AND BD2.SirketKodu='@company'"+BelgeDetayAmbarFiltreSql("BD2")+"), [SonAlisMiktar]=("+stokSonAlimMiktarSql+"), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit)+" GROUP BY Malzemeler.MalzemeId, Malzemeler.Kodu, Malzemeler.Adi ORDER BY SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) DESC",
            ["TopCari"]="SELECT TOP 100 [Kodu]=Cariler.Kodu, [Cari]=Cariler.Adi, [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId), [UrunSayisi]="+CariUrunSayisiAltSql(bas,bit)+", [TutarTL]=SUM(ISNULL(Belgeler.Net,0)), [TedarikciPuani]=ISNULL((SELECT AVG(CAST("+TedarikciPuanIfadesiSql("B2")+" AS FLOAT)) FROM Belgeler B2 WHERE B2.CariId=Cariler.CariId AND B2.SirketKodu='@company' AND B2.Durumu=0 AND B2.Turu IN ("+AlisBelgeTuruInSql()+") AND B2.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND B2.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+TedarikciPuanKosulSql("B2")+BelgeAmbarExistsSql("B2")+"), 0) FROM Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY Cariler.CariId, Cariler.Kodu, Cariler.Adi ORDER BY SUM(ISNULL(Belgeler.Net,0)) DESC",
            ["Top10CariPay"]="SELECT TOP 10 [Cari]=Cariler.Adi, [TutarTL]=SUM(ISNULL(Belgeler.Net,0)) FROM Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY Cariler.CariId, Cariler.Adi ORDER BY SUM(ISNULL(Belgeler.Net,0)) DESC",
            ["TopFatura"]="SELECT TOP 100 [Tarih]=Belgeler.Tarih, [No]=Belgeler.No, [Cari]=(SELECT TOP 1 Adi FROM Cariler WHERE CariId=Belgeler.CariId), [TutarTL]=ISNULL(Belgeler.Net,0), [DovizTutar]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)>1 THEN ISNULL(Belgeler.DovizGenelToplam,0) ELSE 0 END, [Doviz]=(SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru) FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+" ORDER BY ISNULL(Belgeler.Net,0) DESC",
            ["TopStok"]="SELECT TOP 100 [Kodu], [Malzeme], [Kategori], [Stok], [StokGunu], [SonAlimTarih], [Birim] FROM (SELECT Kodu, Malzeme, Kategori, Stok, DonemCikis, SonAlimTarih, Birim, CASE WHEN DonemCikis=0 OR Stok<=0 THEN CAST(999 AS DECIMAL(18,4)) ELSE CAST(Stok AS DECIMAL(18,8)) / NULLIF(CAST(DonemCikis AS DECIMAL(18,8)) / "+stokGunSql+", 0) END AS StokGunu FROM (SELECT m.Kodu, m.Adi AS Malzeme, ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=m.Kategorikodu),'Tanımsız') AS Kategori, ISNULL((SELECT SUM(BD.AnaMiktari*BD.GirisCikisKodu) FROM BelgeDetaylari BD WHERE BD.MalzemeId=m.MalzemeId AND BD.SirketKodu='@company' AND BD.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeDetayAmbarFiltreSql("BD")+"),0) AS Stok, ISNULL((SELECT SUM(ABS(BD.AnaMiktari)) FROM BelgeDetaylari BD WHERE BD.MalzemeId=m.MalzemeId AND BD.Turu IN ("+StokCikisTurleriSql+") AND BD.Tarih>=CONVERT(datetime,'"+stokDonemBasSql+"',103) AND BD.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)AND BD.SirketKodu='@company'"+BelgeDetayAmbarFiltreSql("BD")+"),0) AS DonemCikis, (SELECT MAX(BD.Tarih) FROM BelgeDetaylari BD WHERE BD.MalzemeId=m.MalzemeId AND BD.GirisCikisKodu>0 AND BD.Turu IN (1,11) AND BD.SirketKodu='@company'"+BelgeDetayAmbarFiltreSql("BD")+") AS SonAlimTarih, m.Brm1 AS Birim FROM Malzemeler m WHERE m.SirketKodu='@company' AND m.Turu NOT IN (4,5) ) Y) X WHERE Stok>0 AND DonemCikis>0 AND StokGunu<10 ORDER BY StokGunu ASC",
            ["DovizOzet"]=BelgeDovizKirilimSql(AlisBelgeFiltreSql(bas,bit)),
            ["DovizOzetAlis"]="SELECT [DovizKodu]='TL', [Tutar]=SUM(ISNULL(Siparisler.Net,0)), [TlKarsilik]=SUM(ISNULL(Siparisler.Net,0)) FROM Siparisler WHERE "+SiparisFiltreSql(bas,bit),
            ["SiparisKarsilama"]="SELECT [Yil]=YEAR(SD.Tarih), [Ay]=MONTH(SD.Tarih), [SiparisTutar]=SUM(ISNULL(SD.Net,0)), [KarsilananTutar]=SUM(ISNULL(SD.Net,0)*CASE WHEN ISNULL(SD.AnaMiktari,0)=0 THEN 0 ELSE (CASE WHEN ISNULL(SD.GerceklesenAnaMiktar,0)>ISNULL(SD.AnaMiktari,0) THEN ISNULL(SD.AnaMiktari,0) ELSE ISNULL(SD.GerceklesenAnaMiktar,0) END)/ISNULL(SD.AnaMiktari,0) END) FROM SiparisDetaylari SD WHERE "+SiparisDetayFiltreSql(bas,bit)+" GROUP BY YEAR(SD.Tarih), MONTH(SD.Tarih) ORDER BY YEAR(SD.Tarih), MONTH(SD.Tarih)",
            ["TeklifKabul"]="SELECT [Yil]=YEAR(Belgeler.Tarih), [Ay]=MONTH(Belgeler.Tarih), [OrtalamaPuan]=AVG(CAST("+TedarikciPuanIfadesiSql("Belgeler")+" AS FLOAT)), [BelgeSayisi]=COUNT(*) FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+TedarikciPuanKosulSql("Belgeler")+" GROUP BY YEAR(Belgeler.Tarih), MONTH(Belgeler.Tarih) ORDER BY YEAR(Belgeler.Tarih), MONTH(Belgeler.Tarih)",
            ["IlIlceToplam"]="SELECT TOP 20 [Il]=ISNULL(Cariler.Il,'Tanımsız'), [Ilce]=ISNULL(Cariler.Ilce,''), [TutarTL]=SUM(ISNULL(Belgeler.Net,0)), [NoktaSayisi]=COUNT(DISTINCT Cariler.CariId), [UrunSayisi]="+IlIlceUrunSayisiAltSql(bas,bit)+", [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM Belgeler INNER JOIN Cariler ON Belgeler.CariId=Cariler.CariId WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY Cariler.Il, Cariler.Ilce ORDER BY SUM(ISNULL(Belgeler.Net,0)) DESC",
            ["MalzemeGrupToplam"]="SELECT TOP 20 [Grup]=ISNULL((SELECT TOP 1 Adi FROM MalzemeGruplari WHERE GrupKodu=Malzemeler.GrupKodu AND SirketKodu='@company'),'Tanımsız'), [TutarTL]=SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [UrunSayisi]=COUNT(DISTINCT Malzemeler.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit)+" GROUP BY Malzemeler.GrupKodu ORDER BY SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) DESC",
            ["KategoriDetay"]="SELECT [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [Net]=SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu), [KdvHaric]=SUM(ISNULL(BelgeDetaylari.Brut, BelgeDetaylari.Net)*BelgeDetaylari.GirisCikisKodu), [KdvDahil]=SUM(ISNULL(BelgeDetaylari.GenelTutar,0)*BelgeDetaylari.GirisCikisKodu), [NoktaSayisi]=COUNT(DISTINCT Belgeler.CariId), [UrunSayisi]=COUNT(DISTINCT Malzemeler.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId INNER JOIN Malzemeler ON BelgeDetaylari.MalzemeId=Malzemeler.MalzemeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit)+" GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) DESC",
            ["AcikSiparis"]="SELECT [Kategori]=ISNULL((SELECT TOP 1 Adi FROM MalzemeKategorileri WHERE Kategorikodu=Malzemeler.Kategorikodu),'Tanımsız'), [SiparisTutar]=SUM(ISNULL(SD.Net,0)*CASE WHEN ISNULL(SD.AnaMiktari,0)=0 THEN 1 ELSE 1-(CASE WHEN ISNULL(SD.GerceklesenAnaMiktar,0)>ISNULL(SD.AnaMiktari,0) THEN ISNULL(SD.AnaMiktari,0) ELSE ISNULL(SD.GerceklesenAnaMiktar,0) END)/ISNULL(SD.AnaMiktari,0) END), [NoktaSayisi]=COUNT(DISTINCT S.CariId), [UrunSayisi]=COUNT(DISTINCT SD.MalzemeId), [BelgeSayisi]=COUNT(DISTINCT S.SiparisId) FROM SiparisDetaylari SD INNER JOIN Siparisler S ON SD.SiparisId=S.SiparisId INNER JOIN Malzemeler ON SD.MalzemeId=Malzemeler.MalzemeId WHERE "+AcikSiparisDetayFiltreSql()+" GROUP BY Malzemeler.Kategorikodu ORDER BY SUM(ISNULL(SD.Net,0)) DESC",
            ["SatisBelgeAdet"]="SELECT COUNT(DISTINCT Belgeler.BelgeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit),
            ["SatisNetToplam"]="SELECT SUM(BelgeDetaylari.Net*BelgeDetaylari.GirisCikisKodu) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit),
            ["SatisNoktaSayisi"]="SELECT COUNT(DISTINCT Belgeler.CariId) FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+" AND Belgeler.CariId IS NOT NULL",
            ["SatisUrunSayisi"]="SELECT COUNT(DISTINCT BelgeDetaylari.MalzemeId) FROM BelgeDetaylari INNER JOIN Belgeler ON BelgeDetaylari.BelgeId=Belgeler.BelgeId WHERE "+BelgeDetayAlisFiltreSql(bas,bit)+" AND BelgeDetaylari.MalzemeId IS NOT NULL",
            ["AlisNoktaSayisi"]="SELECT COUNT(DISTINCT Siparisler.CariId) FROM Siparisler WHERE "+SiparisFiltreSql(bas,bit)+" AND Siparisler.CariId IS NOT NULL",
            ["AlisUrunSayisi"]="SELECT COUNT(DISTINCT SD.MalzemeId) FROM SiparisDetaylari SD WHERE "+SiparisDetayFiltreSql(bas,bit)+" AND SD.MalzemeId IS NOT NULL",
            ["AlisBelgeAdet"]="SELECT COUNT(*) FROM Siparisler WHERE SirketKodu=@company AND Turu=1 AND (Durumu IS NULL OR Durumu=0) AND Tarih>=@from AND Tarih<@until"+SiparisAmbarExistsSql(),
            ["AlisNetToplam"]="SELECT SUM(ISNULL(Net,0)) FROM Siparisler WHERE SirketKodu=@company AND Turu=1 AND (Durumu IS NULL OR Durumu=0) AND Tarih>=@from AND Tarih<@until"+SiparisAmbarExistsSql(),
            ["AktiviteCiro"]="SELECT YEAR(Tarih) Yil,MONTH(Tarih) Ay,SUM(ISNULL(Net,0)) Ciro FROM Belgeler WHERE "+AlisBelgeFiltreSql(bas,bit)+" GROUP BY YEAR(Tarih),MONTH(Tarih)"
        };
        (string Tarih,string Tablo,string Filtre)[] aktivite={
            ("Teklifler.Tarih","Teklifler",TeklifFiltreSql(bas,bit)),
            ("Siparisler.Tarih","Siparisler",SiparisFiltreSql(bas,bit)),
            ("Belgeler.Tarih","Belgeler",AlisBelgeTuruFiltreSql(bas,bit,AlisIrsaliyeTurleri)),
            ("Belgeler.Tarih","Belgeler",AlisBelgeTuruFiltreSql(bas,bit,AlisFaturaTurleri)),
            ("Talepler.Tarih","Talepler","Talepler.SirketKodu=@company AND Talepler.Turu=1 AND (Talepler.Kapandi IS NULL OR Talepler.Kapandi=0) AND Talepler.Tarih>=@from AND Talepler.Tarih<@until")
        };
        // Produces keys Aktivite0 to Aktivite4 in array order: Teklifler, Siparisler, Belgeler
        // with AlisIrsaliyeTurleri, Belgeler with AlisFaturaTurleri, then Talepler. Reordering or
        // inserting entries renumbers the keys. Each query counts rows per year and month and has
        // no ORDER BY.
        for(var i=0;i<aktivite.Length;i++)queries["Aktivite"+i]=$"SELECT YEAR({aktivite[i].Tarih}) Yil,MONTH({aktivite[i].Tarih}) Ay,COUNT(*) Adet FROM {aktivite[i].Tablo} WHERE {aktivite[i].Filtre} GROUP BY YEAR({aktivite[i].Tarih}),MONTH({aktivite[i].Tarih})";
        // The order of these replacements matters. '@company' loses its quotes so it becomes a
        // variable rather than a string literal. Upper-bound comparisons
        // "<=CONVERT(...'@until',20)" become an exclusive "<@until" before the general @until rule
        // runs. Only the remaining uses, such as the DATEDIFF in stokGunSql and SELECT-list dates,
        // become DATEADD(second,-1,@until). The trailing spaces after @from and @until keep
        // fragments like "...,20)AND" from fusing into "@untilAND".
        return queries.ToDictionary(x=>x.Key,x=>x.Value.Replace("'@company'","@company").Replace("CONVERT(datetime,'@from',103)","@from ").Replace("CONVERT(datetime,'@stockFrom',103)","@stockFrom").Replace("<=CONVERT(datetime,'@until',20)","<@until ").Replace("CONVERT(datetime,'@until',20)","DATEADD(second,-1,@until)"));
    }
    /// <summary>
    /// Line-level warehouse test on the given detail alias. The unaliased default serves queries
    /// that join BelgeDetaylari by its table name, and the SatisKar rewrite relies on that to turn
    /// it into BD.
    /// </summary>
    private string BelgeDetayAmbarFiltreSql(string detayAlias="BelgeDetaylari")
    {var kodlar=AmbarKoduInSql();return string.IsNullOrEmpty(kodlar)?string.Empty:$" AND {detayAlias}.AmbarKodu IN ({kodlar})";}
    /// <summary>
    /// Header-level warehouse test: a document passes if any of its lines sits in a chosen
    /// warehouse. The BD_AMBAR alias keeps it apart from the BD alias used by the surrounding
    /// subqueries.
    /// </summary>
    private string BelgeAmbarExistsSql(string belgeAlias="Belgeler")
    {var kodlar=AmbarKoduInSql();return string.IsNullOrEmpty(kodlar)?string.Empty:$" AND EXISTS(SELECT 1 FROM BelgeDetaylari BD_AMBAR WHERE BD_AMBAR.BelgeId={belgeAlias}.BelgeId AND BD_AMBAR.SirketKodu='@company' AND BD_AMBAR.AmbarKodu IN ({kodlar}))";}
    /// <summary>
    /// Same as BelgeDetayAmbarFiltreSql, but for order detail lines, defaulting to the SD alias
    /// used by every order-line query here.
    /// </summary>
    private string SiparisDetayAmbarFiltreSql(string detayAlias="SD")
    {var kodlar=AmbarKoduInSql();return string.IsNullOrEmpty(kodlar)?string.Empty:$" AND {detayAlias}.AmbarKodu IN ({kodlar})";}
    /// <summary>
    /// Limits rows to documents with at least one criterion filled in. The score expression then
    /// never divides by NULL, and COUNT(*) in TeklifKabul counts only scored documents.
    /// </summary>
    private string TedarikciPuanKosulSql(string belgeAlias="Belgeler")=>$" AND ({belgeAlias}.TedarikciDegerlendirmeKriter1 IS NOT NULL OR {belgeAlias}.TedarikciDegerlendirmeKriter2 IS NOT NULL OR {belgeAlias}.TedarikciDegerlendirmeKriter3 IS NOT NULL OR {belgeAlias}.TedarikciDegerlendirmeKriter4 IS NOT NULL OR {belgeAlias}.TedarikciDegerlendirmeKriter5 IS NOT NULL)";
    /// <summary>
    /// Inserts the alias into every {0} of TedarikciBelgePuanSql. The alias must match the one the
    /// surrounding query gives to Belgeler.
    /// </summary>
    private string TedarikciPuanIfadesiSql(string belgeAlias)=>string.Format(TedarikciBelgePuanSql,belgeAlias);
    /// <summary>
    /// Has no date condition, so it covers every still-open order line. A line stays in when its
    /// ordered quantity is null or 0, or when the realized quantity is below it. For example, 10
    /// ordered and 4 realized is kept, while 10 ordered and 10 realized is dropped. Headers must be
    /// active (Durumu null or 0) with GerceklesmeDurumu below 2.
    /// </summary>
    private string AcikSiparisDetayFiltreSql()=>"S.SirketKodu='@company' AND (S.Durumu IS NULL OR S.Durumu=0) AND (S.GerceklesmeDurumu IS NULL OR S.GerceklesmeDurumu<2) AND SD.Turu=1 AND ISNULL(SD.GirisCikisKodu,0)<>0 AND (SD.KalemSevkIptal IS NULL OR SD.KalemSevkIptal=0) AND (ISNULL(SD.AnaMiktari,0)=0 OR ISNULL(SD.GerceklesenAnaMiktar,0)<ISNULL(SD.AnaMiktari,0))"+SiparisDetayAmbarFiltreSql("SD");
    /// <summary>
    /// Order-line filter for SiparisKarsilama and AlisUrunSayisi. ISNULL(GirisCikisKodu,0)&lt;&gt;0
    /// also drops lines with a null code, and lines with KalemSevkIptal set are excluded. Dates are
    /// compared on the line's own SD.Tarih.
    /// </summary>
    private string SiparisDetayFiltreSql(DateTime bas,DateTime bit)=>"SD.SirketKodu='@company' AND SD.Turu=1 AND ISNULL(SD.GirisCikisKodu,0)<>0 AND (SD.KalemSevkIptal IS NULL OR SD.KalemSevkIptal=0) AND SD.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND SD.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+SiparisDetayAmbarFiltreSql("SD");
    /// <summary>
    /// Order-header warehouse test using EXISTS over the order's lines. The default alias fits the
    /// unaliased Siparisler in SiparisFiltreSql, AlisBelgeAdet and AlisNetToplam.
    /// </summary>
    private string SiparisAmbarExistsSql(string siparisAlias="Siparisler")
    {var kodlar=AmbarKoduInSql();return string.IsNullOrEmpty(kodlar)?string.Empty:$" AND EXISTS(SELECT 1 FROM SiparisDetaylari SD_AMBAR WHERE SD_AMBAR.SiparisId={siparisAlias}.SiparisId AND SD_AMBAR.SirketKodu='@company' AND SD_AMBAR.AmbarKodu IN ({kodlar}))";}
    /// <summary>
    /// Order-header filter: Turu 1, Durumu null or 0, dates on Siparisler.Tarih, and the warehouse
    /// EXISTS when warehouses are chosen.
    /// </summary>
    private string SiparisFiltreSql(DateTime bas,DateTime bit)=>"Siparisler.SirketKodu='@company' AND Siparisler.Turu=1 AND (Siparisler.Durumu IS NULL OR Siparisler.Durumu=0) AND Siparisler.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND Siparisler.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+SiparisAmbarExistsSql();
    /// <summary>
    /// Joins the given codes into the comma list placed inside an IN (...).
    /// </summary>
    private string BelgeTuruFiltreSql(int[] turler)=>string.Join(",",turler);
    /// <summary>
    /// Filters Belgeler.Turu on the header using a fixed list, unlike AlisBelgeFiltreSql, which
    /// tests detail Turu against filter.Types. Only the Aktivite counts use it.
    /// </summary>
    private string AlisBelgeTuruFiltreSql(DateTime bas,DateTime bit,int[] turler)=>"Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND Belgeler.Turu IN ("+BelgeTuruFiltreSql(turler)+") AND Belgeler.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND Belgeler.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeAmbarExistsSql();
    /// <summary>
    /// Offer filter with no warehouse condition, so the warehouse selection never changes
    /// Aktivite0.
    /// </summary>
    private string TeklifFiltreSql(DateTime bas,DateTime bit)=>"Teklifler.SirketKodu='@company' AND Teklifler.Turu=1 AND (Teklifler.Durumu IS NULL OR Teklifler.Durumu=0) AND Teklifler.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND Teklifler.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)";
    /// <summary>
    /// Qualifies whole documents. The nested EXISTS requires at least one detail line with a
    /// non-zero GirisCikisKodu, a material whose RaporlardaGizle is 0 or null, a Turu in
    /// filter.Types, and, if set, a chosen warehouse. The trailing header EXISTS repeats the
    /// warehouse test. Results then aggregate Belgeler columns, so each document counts once no
    /// matter how many lines match.
    /// </summary>
    private string AlisBelgeFiltreSql(DateTime bas,DateTime bit)=>"Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND EXISTS(SELECT 1 FROM BelgeDetaylari BD WHERE BD.BelgeId=Belgeler.BelgeId AND BD.SirketKodu='@company' AND ISNULL(BD.GirisCikisKodu,0)<>0  AND EXISTS(SELECT 1 FROM Malzemeler reportMaterial WHERE reportMaterial.MalzemeId=BD.MalzemeId AND reportMaterial.SirketKodu=BD.SirketKodu AND ISNULL(reportMaterial.RaporlardaGizle,0)=0) AND BD.Turu IN ("+AlisBelgeTuruInSql()+")"+BelgeDetayAmbarFiltreSql("BD")+") AND Belgeler.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND Belgeler.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeAmbarExistsSql();
    /// <summary>
    /// Qualifies individual lines and expects BelgeDetaylari and Belgeler joined by their table
    /// names. Line sums therefore skip non-matching lines of the same document. Dates are taken
    /// from the header's Belgeler.Tarih, not the line date.
    /// </summary>
    private string BelgeDetayAlisFiltreSql(DateTime bas,DateTime bit)=>"Belgeler.SirketKodu='@company' AND Belgeler.Durumu=0 AND BelgeDetaylari.SirketKodu='@company' AND ISNULL(BelgeDetaylari.GirisCikisKodu,0)<>0  AND EXISTS(SELECT 1 FROM Malzemeler reportMaterial WHERE reportMaterial.MalzemeId=BelgeDetaylari.MalzemeId AND reportMaterial.SirketKodu=BelgeDetaylari.SirketKodu AND ISNULL(reportMaterial.RaporlardaGizle,0)=0) AND BelgeDetaylari.Turu IN ("+AlisBelgeTuruInSql()+") AND Belgeler.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND Belgeler.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeDetayAmbarFiltreSql();
    private static string TarihSql(DateTime date,bool end)=>date==StokDonemBasTarihi?"@stockFrom":end?"@until":"@from";
    /// <summary>
    /// One row per Belgeler.DovizTuru. A type that is null or at most 1 is labelled TL and reports
    /// Net. Any other type takes its code from Dovizturleri, or '?' when none is found, and reports
    /// DovizGenelToplam. TlKarsilik always sums Net. HAVING drops groups where both totals are
    /// zero, and ORDER BY lists TL-labelled groups first.
    /// </summary>
    private static string BelgeDovizKirilimSql(string belgeFiltre)=>"SELECT [DovizKodu]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN 'TL' ELSE ISNULL((SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE Dovizturleri.DovizTuru=Belgeler.DovizTuru),'?') END, [Tutar]=CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN SUM(ISNULL(Belgeler.Net,0)) ELSE SUM(ISNULL(Belgeler.DovizGenelToplam,0)) END, [TlKarsilik]=SUM(ISNULL(Belgeler.Net,0)) FROM Belgeler WHERE "+belgeFiltre+" GROUP BY Belgeler.DovizTuru HAVING SUM(ABS(ISNULL(Belgeler.Net,0)))>0 OR SUM(ABS(ISNULL(Belgeler.DovizGenelToplam,0)))>0 ORDER BY CASE WHEN ISNULL(Belgeler.DovizTuru,1)<=1 THEN 0 ELSE 1 END, Belgeler.DovizTuru";
    /// <summary>
    /// Correlated on the outer Cariler.CariId. It applies the status, type, date and warehouse
    /// conditions, but not BelgeDetayAlisFiltreSql's hidden-material or GirisCikisKodu checks.
    /// </summary>
    private string CariUrunSayisiAltSql(DateTime bas,DateTime bit)=>"(SELECT COUNT(DISTINCT BD.MalzemeId) FROM BelgeDetaylari BD INNER JOIN Belgeler B ON BD.BelgeId=B.BelgeId WHERE B.CariId=Cariler.CariId AND B.SirketKodu='@company' AND B.Durumu=0 AND BD.Turu IN ("+AlisBelgeTuruInSql()+") AND B.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND B.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeDetayAmbarFiltreSql("BD")+")";
    /// <summary>
    /// Correlated on the outer group's Il and Ilce. Both sides map NULL to the same defaults the
    /// SELECT list shows, so customers with no Il or Ilce are counted together with the group that
    /// displays as Tanımsız.
    /// </summary>
    private string IlIlceUrunSayisiAltSql(DateTime bas,DateTime bit)=>"(SELECT COUNT(DISTINCT BD.MalzemeId) FROM BelgeDetaylari BD INNER JOIN Belgeler B ON BD.BelgeId=B.BelgeId INNER JOIN Cariler CX ON B.CariId=CX.CariId WHERE ISNULL(CX.Il,'Tanımsız')=ISNULL(Cariler.Il,'Tanımsız') AND ISNULL(CX.Ilce,'')=ISNULL(Cariler.Ilce,'') AND B.SirketKodu='@company' AND B.Durumu=0 AND BD.Turu IN ("+AlisBelgeTuruInSql()+") AND B.Tarih>=CONVERT(datetime,'"+TarihSql(bas,false)+"',103) AND B.Tarih<=CONVERT(datetime,'"+TarihSql(bit,true)+"',20)"+BelgeDetayAmbarFiltreSql("BD")+")";
}
