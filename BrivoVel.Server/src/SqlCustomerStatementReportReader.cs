/*
 * Loads extra report fields for a given set of statement movement IDs of one customer, keyed by
 * movement ID. IDs are queried in chunks. Each row is turned into a column dictionary by
 * `SqlRowReader`, then given derived fields: due-day count, invoice average unit prices and block
 * status. The helper columns used for those are then removed. The result must hold exactly one row
 * per requested ID, or the call throws.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class SqlCustomerStatementReportReader
{
    internal static async Task<Dictionary<int, Dictionary<string, object?>>> Read(SqlConnection c, string company, int customer, int[] ids, bool blocked, int timeout, CancellationToken ct)
    {
        var result = new Dictionary<int, Dictionary<string, object?>>();
        // Chunks of 1,000 keep each query at 1,002 parameters, under SQL Server's limit of 2,100
        // parameters per request.
        foreach (var part in ids.Chunk(1000))
        {
            var parameters = part.Select((id, i) => ("@id" + i, (object)id)).Append(("@company", company)).Append(("@customer", customer)).ToArray();
            // Without `blocked`, no dispute join is added, and constant columns with the same
            // aliases keep the row keys identical for the code below.
            string status = blocked ? "LEFT JOIN dbo.AlisFaturaUyusmazlik u ON u.BelgeId=b.BelgeId AND u.SirketKodu=@company" : "";
            string statusSql = blocked ? "u.Durum BlockStatus,u.OdemeBloklu PaymentBlocked" : "CAST(NULL AS smallint) BlockStatus,CAST(0 AS bit) PaymentBlocked";
            foreach (var row in await SqlRowReader.Read(c, null, $"""
SELECT h.ID,h.Turu MovementType,h.HareketModul MovementModule,h.Vade,h.Tarih,h.AcikTutar,h.DovizTutar,h.BelgeNo,h.BelgeOzelKodu,
 CONVERT(nvarchar(30),h.AmbarId) BelgeAmbari,COALESCE(s.Adi,N'') SubeAdi,COALESCE(s.Adres,N'') SubeAdresi,
 CASE WHEN h.GizliBelge=1 THEN N'Gizli Belge' ELSE N'Normal Belgeler' END GizliBelgeTuru,
 COALESCE(NULLIF(p.Adi,N''),N'Tanımsız') SaticiTemsilciPlasiyer,COALESCE(pr.Kodu,N'') ProjeKodu,COALESCE(pr.Adi,N'') ProjeAdi,
 COALESCE(d.MerkezBankasıKodu,N'') RaporDovizTuruYazi,h.RaporlamaDovizKuru RaporDovizKuru,
 b.BelgeId InvoiceId,b.MiktarNetKg KgToplami,a.MiktarToplami,a.KalemAdeti,a.NetTotal,a.GrossTotal,{statusSql}
FROM dbo.CariHareketleri h
 LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=@company
 LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=h.ProjeId AND pr.SirketKodu=@company
 LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.RaporlamaDovizTuru
 LEFT JOIN dbo.Belgeler b ON h.HareketModul=3 AND b.BelgeId=h.HareketBelgeId AND b.SirketKodu=@company AND b.CariId=@customer
 LEFT JOIN dbo.CariSube s ON s.CariSubeId=b.CariSubeId AND s.SirketKodu=@company
 OUTER APPLY(SELECT SUM(x.AnaMiktari) MiktarToplami,COUNT(*) KalemAdeti,SUM(x.Net) NetTotal,SUM(x.GenelTutar) GrossTotal
  FROM dbo.BelgeDetaylari x WHERE x.BelgeId=b.BelgeId AND x.Turu=b.Turu) a
 {status}
WHERE h.SirketKodu=@company AND h.CariId=@customer AND h.ID IN({string.Join(',', part.Select((_, i) => "@id" + i))})
""", timeout, ct, parameters))
            {
                // Each row comes back as a dictionary keyed by column alias; "ID" and "Tarih" are
                // read before they are removed below.
                var id = Convert.ToInt32(row["ID"]);
                var date = (DateTime)row["Tarih"]!;
                // Days from movement date to due date, which can be fractional or negative. With
                // no due date, this is 0.
                row["VadeGun"] = row["Vade"] is DateTime v ? (v - date).TotalDays : 0;
                var qty = Convert.ToDecimal(row["MiktarToplami"] ?? 0);
                // Invoice fields are completed only when the document join matched, which needs
                // module 3 and the same customer; other rows keep their NULL values.
                if (row["InvoiceId"] is not null)
                {
                    row["MiktarToplami"] = qty;
                    row["KgToplami"] ??= 0m;
                    // Average unit price is the net total divided by total quantity: a net of 250
                    // over a quantity of 10 gives 25. A zero quantity gives 0 instead of dividing
                    // by zero.
                    row["OrtalamBrmFiyat"] = qty == 0 ? 0m : Convert.ToDecimal(row["NetTotal"] ?? 0) / qty;
                    row["OrtalamaBrmFiyatKdvli"] = qty == 0 ? 0m : Convert.ToDecimal(row["GrossTotal"] ?? 0) / qty;
                }
                row["BlokeDurumu"] = CustomerStatementReportRules.Blocked(blocked, Convert.ToInt32(row["MovementModule"] ?? 0), Convert.ToInt32(row["MovementType"] ?? 0), row["BlockStatus"] is null ? null : Convert.ToInt32(row["BlockStatus"]), row["PaymentBlocked"] is true);
                // Columns used only to derive the fields above are dropped so they do not appear
                // in the report row.
                foreach (var extra in new[] { "ID", "Tarih", "MovementType", "MovementModule", "InvoiceId", "NetTotal", "GrossTotal", "BlockStatus", "PaymentBlocked" })
                {
                    row.Remove(extra);
                }
                // A second row for the same ID means a join multiplied the movement; it throws
                // instead of reporting it twice.
                if (!result.TryAdd(id, row))
                {
                    throw new CardRuleException("Ekstreye bağlı kayıtlarda birden çok eşleşme var; yinelenen rapor üretilmedi.");
                }
            }
        }
        // Fewer rows than requested IDs means some movements no longer match this company and
        // customer, so the caller must list them again.
        if (result.Count != ids.Length)
        {
            throw new CardRuleException("Ekstre hareketleri değişti. Yeniden listeleyin.");
        }
        return result;
    }
}
