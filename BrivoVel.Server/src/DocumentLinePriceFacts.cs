/*
 * Reads the latest unit prices for each requested material from document lines in one batched
 * query. Sales prices come from outgoing lines and purchase costs from incoming ones, each
 * optionally limited to one customer. It returns net or gross figures per material as invariant
 * strings.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class DocumentLinePriceFacts
{
    internal static async Task<object> Read(SqlConnection c, string company, CustomerAccess access, int[] materials, int customer, int timeout, CancellationToken ct, string[]? requested = null)
    {
        await using SqlCommand q = new() { Connection = c, CommandTimeout = timeout };
        _ = q.Parameters.AddWithValue("@company", company);
        string ids = SqlBatchValues.MaterialIds(q, materials);
        _ = q.Parameters.AddWithValue("@customer", customer);
        string[] fields = ["SonSatisFiyati", "MusteriyeSonSatisFiyati", "SonAlisFiyati", "MusteridenSonAlisFiyati"];
        // With no request, all four fields and their gross variants are selected.
        HashSet<string> selected = requested is null ? fields.SelectMany(f => new[] { f, f + "Brut" }).ToHashSet() : requested.ToHashSet();
        if (selected.Count == 0 || selected.Any(f => !fields.Any(k => f == k || f == k + "Brut")))
        {
            throw new ArgumentException("Son fiyat alanı geçersiz.");
        }

        // Kind numbers are field positions: 0–1 sales, 2–3 purchase, and 1 and 3
        // customer-specific. Only kinds needed by a selected field get a VALUES row.
        int[] kinds = fields.Select((f, i) => (f, i)).Where(x => selected.Contains(x.f) || selected.Contains(x.f + "Brut")).Select(x => x.i).ToArray();
        // The landed-cost expression is only built when a net purchase field is requested;
        // otherwise Cost is 0.
        bool purchase = selected.Contains("SonAlisFiyati") || selected.Contains("MusteridenSonAlisFiyati");
        // ROW_NUMBER keeps only the newest line per material and kind, by date and then ID.
        // Customer kinds return nothing when customer is 0.
        q.CommandText = "WITH ranked AS ("
            + "\r\n SELECT h.MalzemeId,g.k,h.AnaMiktari,h.Brut,h.Net," + (purchase ? "CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END" : "0") + " Cost,ROW_NUMBER() OVER(PARTITION BY h.MalzemeId,g.k ORDER BY h.Tarih DESC,h.ID DESC) n "
            + "FROM dbo.BelgeDetaylari h CROSS JOIN (VALUES" + string.Join(',', kinds.Select(i => "(" + i.ToString(CultureInfo.InvariantCulture) + ")")) + ") g(k) "
            + "WHERE h.SirketKodu=@company AND h.MalzemeId IN(" + ids + ") AND " + MaterialService.MovementScope(q, access) + " AND ((g.k IN(0,1) AND h.GirisCikisKodu=-1 AND h.Turu IN(7,8,9,17,18)) OR (g.k IN(2,3) AND h.GirisCikisKodu=1 AND h.Turu=1)) AND (g.k IN(0,2) OR (@customer>0 AND h.CariHesapId=@customer))) "
            + "SELECT * FROM ranked WHERE n=1";
        List<Dictionary<string, object?>> rows = await MaterialService.Read(q, ct);
        return new
        {
            items = materials.Distinct().Select(id =>
            {
                Dictionary<string, string> fact = [];
                foreach ((string field, int index) in fields.Select((f, i) => (f, i)))
                {
                    // Every material and kind pair has at most one row, because n=1 is unique per
                    // partition.
                    Dictionary<string, object?>? row = rows.SingleOrDefault(r => Convert.ToInt32(r["MalzemeId"]) == id && Convert.ToInt32(r["k"]) == index);
                    // A missing row or a NULL column reads as 0.
                    static decimal v(string key, Dictionary<string, object?>? r) => r?.GetValueOrDefault(key) is not null and not DBNull ? Convert.ToDecimal(r![key], CultureInfo.InvariantCulture) : 0;
                    decimal amount = v("AnaMiktari", row);
                    if (selected.Contains(field))
                    {
                        // Purchase fields use the landed Cost. Sales fields divide Net by
                        // quantity, for example 120 / 4 = 30, and a zero quantity gives 0.
                        fact[field] = (index >= 2 ? v("Cost", row) : amount == 0 ? 0 : v("Net", row) / amount).ToString(CultureInfo.InvariantCulture);
                    }
                    if (selected.Contains(field + "Brut"))
                    {
                        // Gross is Brut per base quantity, whatever the kind.
                        fact[field + "Brut"] = (amount == 0 ? 0 : v("Brut", row) / amount).ToString(CultureInfo.InvariantCulture);
                    }
                }

                return new { materialId = id, quote = fact };
            })
        };
    }
}
