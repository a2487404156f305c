/*
 * Loads a company's material rows for a document under lock and rejects the whole set when any id
 * is absent or outside the caller's access scope. It also offers helpers that read numeric card
 * values, copy measurement defaults and recompute line quantities from measurements.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DocumentMeasurementReader
{
    internal static async Task<Dictionary<int, Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string company, CustomerAccess access, IEnumerable<int> materials, int timeout, CancellationToken ct)
    {
        // Duplicates are removed so the row count check below compares against distinct ids; with
        // no ids the database is not queried.
        var ids = materials.Distinct().ToArray();
        if (ids.Length == 0)
            return [];
        using SqlCommand query = new() { Connection = c, Transaction = t, CommandTimeout = timeout };
        query.Parameters.AddWithValue("@company", company);
        // HOLDLOCK keeps the read rows locked until the transaction ends.
        query.CommandText = "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId IN(" + SqlBatchValues.MaterialIds(query, ids) + ")";
        var rows = await MaterialService.Read(query, ct);
        // A missing row, for example an id belonging to another company, is reported as access
        // denied rather than as not found.
        if (rows.Count != ids.Length)
            throw new ErpAccessDeniedException();
        foreach (var row in rows)
        {
            var code = Convert.ToString(row.GetValueOrDefault("YetkiKodu")) ?? "";
            var department = Convert.ToString(row.GetValueOrDefault("BolumKodu")) ?? "";
            // A single row outside the caller's codes or departments fails the entire read.
            if (!MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments, code, department))
                throw new ErpAccessDeniedException();
        }
        return rows.ToDictionary(r => Convert.ToInt32(r["MalzemeId"]));
    }

    /// <summary>The card's number under key; null when it is missing, and when it is zero unless zero counts.</summary>
    internal static decimal? Value(IReadOnlyDictionary<string, object?> card, string key, bool zero)
        => card.GetValueOrDefault(key) is null or DBNull ? null : Convert.ToDecimal(card[key], System.Globalization.CultureInfo.InvariantCulture) is var value && (zero || value != 0) ? value : null;

    internal static IReadOnlyDictionary<string, object?> Defaults(IReadOnlyDictionary<string, object?> material)
        => InvoiceLineMeasurements.Fields.ToDictionary(key => key, key => material.GetValueOrDefault(key));

    /// <summary>
    /// card must be non-null whenever CalculateFromMeasurements is set.
    /// </summary>
    internal static OrderLineInput Resolve(OrderLineInput line, IReadOnlyDictionary<string, object?>? card)
        => line.CalculateFromMeasurements
            ? line with { Quantity = InvoiceLineMeasurements.Resolve(card!, line.Measurements, line.Quantity) }
            : line;
}
