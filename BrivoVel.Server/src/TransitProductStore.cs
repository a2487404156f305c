/*
 * Reads and updates import slips in the DisTicaretIthalatFisleri table for one company code, along
 * with their linked orders and order detail lines. List runs three queries (slips, linked orders,
 * order lines), joins them in memory by order id, adds values calculated from the lines, filters
 * by search, and reports configured fields whose columns the table lacks. Save parses every row
 * first. It then uses one serializable transaction to lock each stored row, check its version,
 * validate and write it, and log the change. Any failure leaves the transaction uncommitted, so no
 * row is saved.
 */
using System.Data;
using System.Globalization;
using Application = BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class TransitProductStore
{
    SqlConnection SqlConnection; string Company; int Timeout;
    const string Table = "DisTicaretIthalatFisleri";
    public TransitProductStore(SqlConnection connection, string company, int timeout)
    { SqlConnection = connection; Company = company; Timeout = timeout; }

    Task<List<Dictionary<string,object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string n, object v)[] args)
      => SqlRowReader.Read(SqlConnection, t, sql, Timeout, ct, args.Prepend(("@company", Company)).ToArray());

    internal async Task<TransitProductPage> List(bool includeClosed, string? search, CancellationToken ct)
    {
        var headers = await Read(null, """
            SELECT * FROM dbo.DisTicaretIthalatFisleri
            WHERE SirketKodu=@company AND (@closed=1 OR Kapandi IS NULL OR Kapandi=0)
            ORDER BY Tarih DESC,No,Id
            """, ct, ("@closed", includeClosed));
        // The EXISTS clause repeats the slip query's closed rule, so only orders referenced by
        // slips in this listing are loaded.
        var orders = await Read(null, """
            SELECT s.SiparisId,s.No,s.Tarih,s.BelgeNo
            FROM dbo.Siparisler s
            WHERE s.SirketKodu=@company AND EXISTS(
              SELECT 1 FROM dbo.DisTicaretIthalatFisleri i
              WHERE i.SirketKodu=@company AND i.[SıparisId]=s.SiparisId AND (@closed=1 OR i.Kapandi IS NULL OR i.Kapandi=0))
            """, ct, ("@closed", includeClosed));
        var lines = await Read(null, """
            SELECT d.SiparisId,d.DovizBirimFiyat,d.BrmFiyati,d.MiktarNetKg,d.MiktarBrutKg,d.Aciklama,m.Adi Material FROM dbo.SiparisDetaylari d
            JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId AND s.SirketKodu=@company
            LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
            WHERE d.SirketKodu=@company AND EXISTS(
              SELECT 1 FROM dbo.DisTicaretIthalatFisleri i WHERE i.SirketKodu=@company AND i.[SıparisId]=s.SiparisId
              AND (@closed=1 OR i.Kapandi IS NULL OR i.Kapandi=0))
            ORDER BY d.Id
            """, ct, ("@closed", includeClosed));
        // Orders are keyed by id and lines grouped by order id, so each slip finds its order and
        // lines without another query.
        var ordersById = orders.ToDictionary(r => Convert.ToInt32(r["SiparisId"]));
        var linesByOrder = lines.ToLookup(r => Convert.ToInt32(r["SiparisId"]));
        var items = new List<Dictionary<string,object?>>();
        foreach (var row in headers)
        {
            // A slip with no stored order id maps to 0. TryGetValue then normally finds no order,
            // leaving the order columns empty or null, and the lookup yields no lines.
            var storedOrderId = row.GetValueOrDefault("SıparisId"); int orderId = storedOrderId == null ? 0 : Convert.ToInt32(storedOrderId);
            ordersById.TryGetValue(orderId, out var order); var item = new Dictionary<string,object?>
            { ["id"]=row["Id"], ["IthalatId"]=row["Id"], ["IthalatNo"]=row.GetValueOrDefault("No") ?? "",
              ["Cari"]=row.GetValueOrDefault("CariHesapAdi")??"", ["SiparisNo"]=order?.GetValueOrDefault("No") ?? "",
              ["SiparisTarihi"]=order?.GetValueOrDefault("Tarih"), ["SiparisBelgeNo"]=order?.GetValueOrDefault("BelgeNo") ?? "", ["version"]=Application.CardRecordValues.Version(row) };
            foreach (var field in Application.TransitProducts.Fields)
            { var value=row.GetValueOrDefault(field.Column); item[field.Key]=field.Kind=="decimal" && value is not null?Convert.ToDecimal(value).ToString(CultureInfo.InvariantCulture):value; }
            var cards=linesByOrder[orderId].Select(l=>new Application.TransitProductLine(l["Material"] as string,Number(l,"DovizBirimFiyat"),Number(l,"BrmFiyati"),Number(l,"MiktarNetKg"),Number(l,"MiktarBrutKg"),l["Aciklama"] as string)).ToArray();
            foreach (var calculated in Application.TransitProducts.Build(cards)) item[calculated.Key]=calculated.Value;
            // Filtering runs after the calculated values are added, so the item passed to Matches
            // already contains them.
            if (Application.TransitProducts.Matches(item, search)) items.Add(item);
        }
        var schema = await SqlRecordSchema.Read(SqlConnection, null, Table, Timeout, ct);
        // A field is unsupported when no schema column name equals its Column; its key is returned
        // so the caller can tell which fields the table lacks.
        var unsupported = Application.TransitProducts.Fields.Where(f=>!schema.Any(c=>Equals(c["name"],f.Column))).Select(f=>f.Key).ToArray();
        return new(items, unsupported);
    }

    internal async Task Save(Application.TransitProductWrite input, int user, string? name, CancellationToken ct)
    {
        // Rejects an empty batch, non-positive ids, missing values and duplicate ids before any
        // database work.
        if (input.Rows is null || input.Rows.Length == 0 || input.Rows.Any(r => r.Id <= 0 || r.Values is null) || input.Rows.GroupBy(r => r.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Kaydedilecek ithalat fişleri geçersiz.");
        // All rows are parsed before the transaction opens, so a parse error fails the save
        // without taking locks.
        var parsed = input.Rows.Select(r => Application.TransitProducts.Parse(r.Values!)).ToArray();
        var transaction = await SqlConnection.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t=(SqlTransaction)transaction;
        try
        {
            var schema = await SqlRecordSchema.Read(SqlConnection, t, Table, Timeout, ct);
            for (int i = 0; i < input.Rows.Length; i++)
            {
                var request = input.Rows[i];
                // UPDLOCK with HOLDLOCK keeps the row locked until commit, so no other writer can
                // change it between the version check and the write.
                var stored = await Read(t, "SELECT * FROM dbo.DisTicaretIthalatFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct,("@id",request.Id));
                // A missing row or a version that differs from the one the client loaded raises a
                // 409 conflict and aborts the whole batch.
                if (stored.Count!=1 || Application.CardRecordValues.Version(stored[0])!=request.Version) throw new Application.CardRuleException("İthalat fişi değişti veya erişilemiyor. Listeyi yeniden açın.",409);
                var write=parsed[i]; SqlRecordSchema.Validate(schema,write,false);
                await SqlRecordWriter.Write(SqlConnection,t,Table,"Id",request.Id,write,Timeout,ct);
                // The log entry is written in the same transaction, so it rolls back together with
                // the update.
                await ErpBusinessLog.Write(SqlConnection,t,Timeout,Company,user,name,22,8,request.Id,"Yoldaki Ürünler · İthalat fişi güncelleme",false,ct,false,null,null,null);
            }
            await t.CommitAsync(ct);
        }
        finally { t.Dispose(); }
    }
    /// <summary>
    /// Returns null when the column is absent or null; otherwise converts the value to decimal.
    /// </summary>
    static decimal? Number(IReadOnlyDictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is null?null:Convert.ToDecimal(row.GetValueOrDefault(key));
}
/// <summary>
/// Listed slips plus the keys of configured fields whose columns the table does not have.
/// </summary>
internal sealed record TransitProductPage(List<Dictionary<string,object?>> Items,string[] UnsupportedFields);
