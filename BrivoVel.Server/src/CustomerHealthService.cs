/*
 * Serves a customer health report over HTTP and builds the SQL behind it. Both endpoints run their
 * call through a single wrapper that turns known exception types into HTTP status codes. The
 * service runs an access check before each store call: a real company connection, a bounded
 * customer scope and a per-user flag on amount fields. Report validates its filter before that
 * check. The SQL builder returns text with raw interpolated fragments; the caller binds @company
 * and supplies the scope fragments.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerHealthService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,CustomerHealthStore store)
{
 /// <summary>
 /// Returns the customer scope from the identity service once every gate has passed; Options and
 /// Report both call it, and any failure throws instead of returning a partial scope.
 /// </summary>
 internal async Task<CustomerAccess>Access(CancellationToken ct)
 {
  // Runs before any database or menu work, so demo or unconfigured setups get a 409 rather than a
  // generated report.
  if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))throw new CardRuleException("Müşteri sağlığı raporu gerçek şirket bağlantısı gerektirir; örnek mali veri üretilmez.",409,null);
  // YukleAsync is awaited before AktifKullanici and SirketNo are read. A scope with more than 500
  // customer codes or more than 500 departments is refused outright, so 500 passes and 501 fails.
  await menu.YukleAsync(ct);var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-3-36");if(access.Codes.Count>500||access.Departments.Count>500)throw new ErpAccessDeniedException();
  // The connection is disposed when Access returns, so it serves only the flag lookup below.
  using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
  var rows=await SqlRowReader.Read(connection,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
  // Anything other than exactly one user row is denied. For a non-admin, only a value that is a
  // boolean true blocks; a null or non-boolean value lets the user through, and admins skip the
  // flag entirely.
  if(rows.Count!=1||(!menu.AktifKullanici.Admin&&rows[0].GetValueOrDefault("hidden") is bool h&&h))throw new ErpAccessDeniedException();
  return access;
 }
 /// <summary>
 /// Access runs only for its exceptions; its scope is discarded because the options query does not
 /// take it.
 /// </summary>
 internal async Task<object>Options(CancellationToken ct){await Access(ct);return await store.Options(ct);}
 /// <summary>
 /// Validate runs first, so a filter it rejects fails before any database round trip. The scope
 /// returned by Access is then handed to the store to limit the rows.
 /// </summary>
 internal async Task<object>Report(CustomerHealthFilter f,CancellationToken ct){CustomerHealthRules.Validate(f);var access=await Access(ct);return await store.Report(f,access,ct);}
}
internal static class CustomerHealthEndpoints
{
 internal static void Map(WebApplication app)
 {
  // GET endpoint with no body. The service, logger and cancellation token come from dependency
  // injection and the request.
  app.MapGet("/api/customer-health/options",(CustomerHealthService s,HttpContext c,ILogger<CustomerHealthService>log,CancellationToken ct)=>Result(()=>s.Options(ct),c,log));
  // POST endpoint whose CustomerHealthFilter is bound from the request body.
  app.MapPost("/api/customer-health/report",(CustomerHealthFilter f,CustomerHealthService s,HttpContext c,ILogger<CustomerHealthService>log,CancellationToken ct)=>Result(()=>s.Report(f,ct),c,log));
 }
 /// <summary>
 /// Maps the listed exceptions to responses: 400 for argument errors, the exception's own status
 /// for card rule errors, 403 for denied access, 409 for a missing company and 503 for SQL
 /// failures. Any other exception is not caught here.
 /// </summary>
 private static async Task<IResult>Result(Func<Task<object>>action,HttpContext c,ILogger log)
 {
  // ArgumentException also catches its subclasses, such as ArgumentNullException. A SQL failure is
  // logged with its error number, user claim, session company and trace id, and the trace id is
  // echoed in the problem body so a response can be matched to the log line.
  try{return Results.Ok(await action());}
  catch(ArgumentException e){return Results.BadRequest(new{hata=e.Message});}
  catch(CardRuleException e){return Results.Problem(statusCode:e.Status,detail:e.Message);}
  catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Müşteri sağlığı raporu veya tutarsal alanlar için yetkiniz bulunmuyor.");}
  catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}
  catch(SqlException e){log.LogError("Web App müşteri sağlığı sorgusu başarısız. SQL {SqlNumber}, UserId {UserId}, CompanyId {CompanyId}, TraceId {TraceId}",e.Number,c.User.FindFirst("erpUserId")?.Value,c.Session.GetString("CompanyId"),c.TraceIdentifier);return Results.Problem(statusCode:503,detail:$"Müşteri sağlığı raporu okunamadı (SQL {e.Number}). Mali değerleri sıfırlayan yedek rapor üretilmedi.",extensions:new Dictionary<string,object?>{["traceId"]=c.TraceIdentifier});}
 }
}
/// <summary>
/// Builds T-SQL text for the report. Most joined subqueries are grouped by customer or cut to the
/// row with Sira = 1, so each source adds at most one row per customer. In Build, AcikBakiyeGun
/// finds the oldest debit whose running debit total exceeds all credits and counts the days since
/// it. Example: debits of 100, 200 and 300 give running totals 100, 300 and 600; credits total 250,
/// so the 200 debit is the first past 250 and its date is used. This applies only while the balance
/// is positive.
/// </summary>
internal static class CustomerHealthSql
{
 /// <summary>
 /// recordDate is inserted as a column expression, hScope filters CariHareketleri, bScope filters
 /// Belgeler, mfScope filters MalzemeFisleri, and scope is the final WHERE on C; output is capped
 /// at 20001 rows. Turnover adds document types 7, 8 and 9 and subtracts type 3. For the monthly
 /// average, a net of 9000 with the first movement 90 days ago gives 9000 / (90 / 30) = 3000; under
 /// 30 days, or with no movement, the divisor is 1. With a limit of 100000 and balance 60000,
 /// cheques 20000 and waybills 5000, RiskToplami is 85000 and KalanRisk is 15000.
 /// </summary>
 internal static string Build(string recordDate,string scope,string hScope,string bScope,string mfScope)=>$@"SELECT TOP(20001) C.CariId,
 C.Kodu AS CariKodu,
 C.Adi AS CariAdi,
 C.Il,
 C.Ilce,
 ISNULL(Grup.Adi, ISNULL(C.GrupKodu, '')) AS CariGrup,
 ISNULL(C.GrupKodu, '') AS CariGrupKodu,
 ISNULL(Grup.Adi, ISNULL(C.GrupKodu, '')) AS CariGrupAdi,
 ISNULL(Pls.Adi, '') AS PlasiyerAdi,
 {recordDate} AS CariKayitTarihi,
 Har.IlkHareketTarihi,
 CAST(ISNULL(Ciro.ToplamCiro, 0) AS decimal(18, 2)) AS ToplamCiro,
 CAST(ISNULL(Ciro.ToplamCiroKdvsiz, 0) AS decimal(18, 2)) AS ToplamCiroKdvsiz,
 CAST(CASE WHEN ISNULL(Ciro.ToplamCiroKdvsiz, 0) = 0 THEN 0 ELSE ISNULL(Ciro.ToplamCiroKdvsiz, 0) / 
  CASE WHEN DATEDIFF(DAY, COALESCE(Har.IlkHareketTarihi, GETDATE()), GETDATE()) < 30 THEN 1.0 
  ELSE CAST(DATEDIFF(DAY, COALESCE(Har.IlkHareketTarihi, GETDATE()), GETDATE()) AS decimal(18, 4)) / 30.0 
 END END AS decimal(18, 2)) AS OrtalamaAylikCiro,
 CAST(ISNULL(C.Risklimit, 0) AS decimal(18, 2)) AS RiskLimiti,
 CAST(ISNULL(Har.AcikBakiye, 0) AS decimal(18, 2)) AS AcikBakiye,
 CAST(ISNULL(Cek.CekRiski, 0) AS decimal(18, 2)) AS CekRiski,
 CAST(ISNULL(Snt.SenetRiski, 0) AS decimal(18, 2)) AS SenetRiski,
 CAST(ISNULL(Irs.IrsaliyeRiski, 0) AS decimal(18, 2)) AS IrsaliyeRiski,
 CAST(ISNULL(Har.AcikBakiye, 0) + ISNULL(Cek.CekRiski, 0) + ISNULL(Snt.SenetRiski, 0) + ISNULL(Irs.IrsaliyeRiski, 0) AS decimal(18, 2)) AS RiskToplami,
 CAST(ISNULL(C.Risklimit, 0) - (ISNULL(Har.AcikBakiye, 0) + ISNULL(Cek.CekRiski, 0) + ISNULL(Snt.SenetRiski, 0) + ISNULL(Irs.IrsaliyeRiski, 0)) AS decimal(18, 2)) AS KalanRisk,
 CAST(ISNULL(Har.ToplamTahsilat, 0) AS decimal(18, 2)) AS ToplamTahsilat,
 SonSatis.SonSatisTarihi,
 CAST(ISNULL(SonSatis.SonSatisTutari, 0) AS decimal(18, 2)) AS SonSatisTutari,
 CAST(ISNULL(SonSatis.SonSatisKdvsiz, 0) AS decimal(18, 2)) AS SonSatisKdvsiz,
 SonTah.SonTahsilatTarihi,
 ISNULL(SonTah.SonTahsilatTuru, N'') AS SonTahsilatTuru,
 CAST(ISNULL(SonTah.SonTahsilatTutari, 0) AS decimal(18, 2)) AS SonTahsilatTutari,
 CASE WHEN ISNULL(Har.AcikBakiye, 0) <= 0 THEN 0 ELSE ISNULL(Gun.AcikBakiyeGun, 0) END AS AcikBakiyeGun,
 CASE WHEN Har.IlkHareketTarihi IS NULL AND SonSatis.SonSatisTarihi IS NULL THEN NULL ELSE DATEDIFF(DAY, CASE WHEN ISNULL(Har.SonHareketTarihi, '19000101') >= ISNULL(SonSatis.SonSatisTarihi, '19000101') THEN Har.SonHareketTarihi ELSE SonSatis.SonSatisTarihi END, GETDATE()) END AS HareketsizGun,
 Ziy.SonZiyaretTarihi,
 ISNULL(Ziy.SonZiyaretBilgisi, N'') AS SonZiyaretBilgisi,
 Tek.SonTeklifTarihi,
 ISNULL(Tek.SonTeklifNo, N'') AS SonTeklifNo,
 CAST(ISNULL(Tek.SonTeklifTutari, 0) AS decimal(18, 2)) AS SonTeklifTutari
 FROM Cariler C
 LEFT JOIN (
    SELECT G.GrupKodu, MAX(G.Adi) AS Adi
    FROM CariGruplari G
    WHERE G.SirketKodu = @company
    GROUP BY G.GrupKodu
  ) Grup ON Grup.GrupKodu = C.GrupKodu
 LEFT JOIN Plasiyer Pls ON Pls.PlasiyerId = C.PlasiyerId AND Pls.SirketKodu=C.SirketKodu
 LEFT JOIN (
    SELECT H.CariId, MIN(H.Tarih) AS IlkHareketTarihi, MAX(H.Tarih) AS SonHareketTarihi,
   SUM(ISNULL(H.Borc, 0) - ISNULL(H.Alacak, 0)) AS AcikBakiye,
   SUM(CASE WHEN H.Turu IN (1,2,5,39,61,65,71,72,75) THEN ISNULL(H.Alacak, 0) ELSE 0 END) AS ToplamTahsilat
    FROM CariHareketleri H
    WHERE H.SirketKodu = @company {hScope}
    GROUP BY H.CariId
  ) Har ON Har.CariId = C.CariId
 LEFT JOIN (
    SELECT B.CariId,
    SUM(CASE WHEN B.Turu IN (7, 8, 9) THEN ISNULL(B.GenelToplam, 0) WHEN B.Turu = 3 THEN -ISNULL(B.GenelToplam, 0) ELSE 0 END) AS ToplamCiro,
    SUM(CASE WHEN B.Turu IN (7, 8, 9) THEN ISNULL(B.Net, 0) WHEN B.Turu = 3 THEN -ISNULL(B.Net, 0) ELSE 0 END) AS ToplamCiroKdvsiz
    FROM Belgeler B
    WHERE B.SirketKodu = @company {bScope} AND ISNULL(B.Durumu, 0) = 0 AND B.Turu IN (3, 7, 8, 9)
    GROUP BY B.CariId
  ) Ciro ON Ciro.CariId = C.CariId
 LEFT JOIN (
    SELECT S.CariId, S.Tarih AS SonSatisTarihi, S.GenelToplam AS SonSatisTutari, S.Net AS SonSatisKdvsiz
    FROM (
      SELECT B.CariId, B.Tarih, B.GenelToplam, B.Net,
      ROW_NUMBER() OVER (PARTITION BY B.CariId ORDER BY B.Tarih DESC, B.BelgeId DESC) AS Sira
      FROM Belgeler B
      WHERE B.SirketKodu = @company {bScope} AND ISNULL(B.Durumu, 0) = 0 AND B.Turu IN (7, 8, 9)
    ) S
    WHERE S.Sira = 1
  ) SonSatis ON SonSatis.CariId = C.CariId
 LEFT JOIN (
    SELECT S.CariId, S.Tarih AS SonTahsilatTarihi, S.Alacak AS SonTahsilatTutari,
    CASE S.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı'
    WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 61 THEN N'Çek Giriş Bordrosu' WHEN 65 THEN N'Senet Giriş Bordrosu'
    WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 75 THEN N'DBS Tahsilat' ELSE N'' END AS SonTahsilatTuru
    FROM (
      SELECT H.CariId, H.Tarih, H.Alacak, H.Turu,
      ROW_NUMBER() OVER (PARTITION BY H.CariId ORDER BY H.Tarih DESC, H.ID DESC) AS Sira
      FROM CariHareketleri H
      WHERE H.SirketKodu = @company {hScope} AND H.Turu IN (1,2,5,39,61,65,71,72,75)
    ) S
    WHERE S.Sira = 1
  ) SonTah ON SonTah.CariId = C.CariId
 LEFT JOIN (
    SELECT CK.VerenCariId AS CariId, SUM(ISNULL(CK.Tutar, 0)) AS CekRiski
    FROM Cekler CK
    WHERE CK.Tur = 1 AND ISNULL(CK.Durumu, 0) IN (0, 1, 2, 3, 4, 5)
    AND ISNULL(CK.VerenCariId, 0) > 0
    GROUP BY CK.VerenCariId
  ) Cek ON Cek.CariId = C.CariId
 LEFT JOIN (
    SELECT SN.VerenCariId AS CariId, SUM(ISNULL(SN.Tutar, 0)) AS SenetRiski
    FROM Senetler SN
    WHERE SN.Tur = 1 AND ISNULL(SN.Durumu, 0) IN (0, 1, 2, 3, 4, 5, 6, 7)
    AND ISNULL(SN.VerenCariId, 0) > 0
    GROUP BY SN.VerenCariId
  ) Snt ON Snt.CariId = C.CariId
 LEFT JOIN (
    SELECT MF.CariId, SUM(ISNULL(MF.GenelToplam, 0)) AS IrsaliyeRiski
    FROM MalzemeFisleri MF
    WHERE MF.SirketKodu = @company {mfScope} AND ISNULL(MF.Durumu, 0) = 0
    AND (MF.FaturaId IS NULL OR MF.FaturaId = 0) AND MF.Turu IN (16, 17, 18)
    GROUP BY MF.CariId
  ) Irs ON Irs.CariId = C.CariId
 LEFT JOIN (
    SELECT G.CariId, DATEDIFF(DAY, G.Tarih, GETDATE()) AS AcikBakiyeGun
    FROM (
      SELECT B.CariId, B.Tarih,
      ROW_NUMBER() OVER (PARTITION BY B.CariId ORDER BY B.Tarih, B.ID) AS Sira
      FROM (
        SELECT H.CariId, H.ID, H.Tarih,
        SUM(CASE WHEN ISNULL(H.Borc, 0) < 0 THEN 0 ELSE ISNULL(H.Borc, 0) END) 
         OVER (PARTITION BY H.CariId ORDER BY H.Tarih, H.ID ROWS UNBOUNDED PRECEDING) AS KumBorc
        FROM CariHareketleri H
        WHERE H.SirketKodu = @company {hScope} AND H.GirisCikisKodu IS NOT NULL AND H.GirisCikisKodu <> 0 AND ISNULL(H.Borc, 0) > 0
      ) B
      INNER JOIN (
        SELECT H.CariId,
        SUM(CASE WHEN ISNULL(H.Alacak, 0) < 0 THEN 0 ELSE ISNULL(H.Alacak, 0) END) AS AlacakToplam,
        SUM(CASE WHEN ISNULL(H.Borc, 0) < 0 THEN 0 ELSE ISNULL(H.Borc, 0) END - CASE WHEN ISNULL(H.Alacak, 0) < 0 THEN 0 ELSE ISNULL(H.Alacak, 0) END) AS Bakiye
        FROM CariHareketleri H
        WHERE H.SirketKodu = @company {hScope} AND H.GirisCikisKodu IS NOT NULL AND H.GirisCikisKodu <> 0
        GROUP BY H.CariId
      ) T ON T.CariId = B.CariId AND T.Bakiye > 0 AND B.KumBorc > T.AlacakToplam
    ) G
    WHERE G.Sira = 1
  ) Gun ON Gun.CariId = C.CariId
 LEFT JOIN (
    SELECT S.CariId, S.Baslangic AS SonZiyaretTarihi,
    LTRIM(RTRIM(ISNULL(S.TuruYazi, '') + CASE WHEN ISNULL(CAST(S.Konu AS varchar(500)), '') = '' THEN '' ELSE ' - ' + CAST(S.Konu AS varchar(500)) END)) AS SonZiyaretBilgisi
    FROM (
      SELECT Z.CariId, Z.Baslangic, Z.TuruYazi, Z.Konu,
      ROW_NUMBER() OVER (PARTITION BY Z.CariId ORDER BY Z.Baslangic DESC, Z.Id DESC) AS Sira
      FROM CariGorusmeToplantiZiyaretler Z
      WHERE Z.SirketKodu = @company
    ) S
    WHERE S.Sira = 1
  ) Ziy ON Ziy.CariId = C.CariId
 LEFT JOIN (
    SELECT S.CariId, S.Tarih AS SonTeklifTarihi, S.No AS SonTeklifNo, S.GenelToplam AS SonTeklifTutari
    FROM (
      SELECT T.CariId, T.Tarih, T.No, T.GenelToplam,
      ROW_NUMBER() OVER (PARTITION BY T.CariId ORDER BY T.Tarih DESC, T.TeklifId DESC) AS Sira
      FROM Teklifler T
      WHERE T.SirketKodu = @company AND T.Turu = 2 AND ISNULL(T.Durumu, 0) = 0
    ) S
    WHERE S.Sira = 1
  ) Tek ON Tek.CariId = C.CariId
 WHERE {scope} ORDER BY C.Kodu";
 /// <summary>
 /// Sums open cheques and promissory notes per customer in one UNION ALL. Each branch fills the
 /// other amount column with a decimal(18,5) zero so the two branches line up. The join to Cariler
 /// lets scope filter on C. Q.CariId &gt; 0 drops items whose customer resolves to NULL or 0.
 /// </summary>
 internal static string Risk(string scope)=>$@"SELECT Q.CariId, SUM(Q.CekTutar) CekRiski, SUM(Q.SenetTutar) SenetRiski
FROM (
SELECT {RiskCustomer("CK","Cek")} CariId, ISNULL(CK.Tutar,0) CekTutar, CAST(0 AS decimal(18,5)) SenetTutar
FROM Cekler CK WHERE CK.Tur=1 AND ISNULL(CK.Durumu,0) IN (0,1,2,3,4,5)
UNION ALL
SELECT {RiskCustomer("SN","Senet")}, CAST(0 AS decimal(18,5)), ISNULL(SN.Tutar,0)
FROM Senetler SN WHERE SN.Tur=1 AND ISNULL(SN.Durumu,0) IN (0,1,2,3,4,5,6,7)
) Q INNER JOIN Cariler C ON C.CariId=Q.CariId
WHERE {scope} AND Q.CariId>0 GROUP BY Q.CariId";
 /// <summary>
 /// Resolves the customer for a cheque or note row. A positive VerenCariId is used as is; otherwise
 /// the first CekSenetHareketleri row is taken whose flag column (Cek or Senet) is 1 and whose
 /// CariId is positive. Rows with SonrakiDurumu null or 0 come first, then the lowest Id. With no
 /// match the result is NULL.
 /// </summary>
 private static string RiskCustomer(string alias,string flag)=>$@"CASE WHEN ISNULL({alias}.VerenCariId,0)>0 THEN {alias}.VerenCariId ELSE (
SELECT TOP 1 HR.CariId FROM CekSenetHareketleri HR
WHERE HR.CekSenetId={alias}.Id AND ISNULL(HR.{flag},0)=1 AND ISNULL(HR.CariId,0)>0
ORDER BY CASE WHEN ISNULL(HR.SonrakiDurumu,0)=0 THEN 0 ELSE 1 END, HR.Id) END";
}
