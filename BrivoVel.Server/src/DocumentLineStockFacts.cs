/*
 * Works out, for each requested material and warehouse key, the net movement quantity on or before
 * the document date. It then subtracts the movements of the document being edited and, when
 * dispatch billing is given, the type 11–19 movements of its source documents. Values go in as
 * command parameters, and the id lists come from SqlBatchValues. The query is run through
 * MaterialService.Read, and each row is returned with its stock as an invariant-culture string.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Movements before document date under Material row scope. Matching document remains
/// excluded for the save SP's edit rule, but dispatch movements of the source document count.</summary>
internal static class DocumentLineStockFacts
{
    internal static async Task<object> Read(SqlConnection c, string company,
        CustomerAccess access, DocumentLinePriceInput input, int timeout, CancellationToken ct,
        bool excludeSavedDocument = true)
    {
        await using var q = new SqlCommand { Connection = c, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company);
        var keys = SqlBatchValues.StockKeys(q, input.StockKeys);
        q.Parameters.AddWithValue("@date", input.Date);
        // When excludeSavedDocument is false, @document is 0, so the (@document>0 ...) branch
        // never matches and the saved document's own movements stay in the total.
        q.Parameters.AddWithValue("@document", excludeSavedDocument ? input.DocumentId : 0);
        q.Parameters.AddWithValue("@type", input.Type);
        // Without dispatch billing, "1=0" turns the dispatch branch off. Otherwise the LEFT JOIN
        // on d makes d.Id non-null only for movements whose BelgeId is one of the source ids, so
        // only those rows with Turu 11–19 are subtracted.
        var dispatch = input.DispatchBilling == null ? "1=0"
            : "h.Turu BETWEEN 11 AND 19 AND d.Id IS NOT NULL";
        var dispatchJoin = input.DispatchBilling == null ? string.Empty : " LEFT JOIN ("
            + SqlBatchValues.MaterialIds(q, input.DispatchBilling.Sources.Select(s => s.Id))
            + ") d ON d.Id=h.BelgeId ";
        // The first SUM takes every movement up to @date in the key's warehouse, where an empty
        // warehouse means all warehouses, each multiplied by GirisCikisKodu. The second SUM takes
        // the same movements limited to the excluded document or dispatch sources. If the first
        // gives 7 and the edited document adds 2, StokOnceki is 5. The LEFT JOIN keeps keys with
        // no movements, and COALESCE turns their sums into 0.
        q.CommandText = "SELECT k.MaterialId,k.Warehouse,COALESCE(SUM(CASE WHEN h.Tarih<=@date"
            + " AND (k.Warehouse=N'' OR h.AmbarKodu=k.Warehouse) THEN h.AnaMiktari*h.GirisCikisKodu"
            + " ELSE 0 END),0) -COALESCE(SUM(CASE WHEN h.Tarih<=@date"
            + " AND (k.Warehouse=N'' OR h.AmbarKodu=k.Warehouse) AND ((@document>0 AND h.BelgeId=@document"
            + " AND h.Turu=@type) OR (" + dispatch + " )) THEN h.AnaMiktari*h.GirisCikisKodu ELSE 0"
            + " END),0) StokOnceki FROM " + keys
            + " k LEFT JOIN dbo.BelgeDetaylari h ON h.MalzemeId=k.MaterialId AND"
            + " h.SirketKodu=@company AND " + MaterialService.MovementScope(q, access) + dispatchJoin
            + " GROUP BY k.MaterialId,k.Warehouse ORDER BY k.MaterialId,k.Warehouse";
        var rows = await MaterialService.Read(q, ct);
        return new { data = rows.Select(r => new { materialId = Convert.ToInt32(r["MaterialId"]),
            warehouse = Convert.ToString(r["Warehouse"]) ?? string.Empty,
            previousStock = Convert.ToDecimal(r["StokOnceki"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) }) };
    }
}
