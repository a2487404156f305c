/*
 * Reads the extra tax code catalog from dbo.EkVergiKodlari and the decimal scale of the
 * EkVergiOrani column in dbo.BelgeDetaylari.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

static class SqlInvoiceExtraTaxCatalog
{
    /// <summary>
    /// With no code, every row comes back sorted by Kodu; with a code, only that code's row.
    /// HOLDLOCK keeps the shared locks until transaction t ends.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction? t, int timeout, CancellationToken ct, string? code = null) =>
        SqlRowReader.Read(c, t, "SELECT Kodu,Adi,Oran,KdvOrani,Stopaj FROM dbo.EkVergiKodlari WITH(HOLDLOCK)" + (code is null ? " ORDER BY Kodu" : " WHERE Kodu=@code"), timeout, ct, code is null ? [] : [("@code", code)]);

    internal static async Task<int> RateScale(Microsoft.Data.SqlClient.SqlConnection c, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(c, null, "SELECT scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.BelgeDetaylari') AND name=N'EkVergiOrani'", timeout, ct);
        // If the column is not found exactly once, the scale falls back to 4.
        return rows.Count == 1 ? Convert.ToInt32(rows[0]["scale"]) : 4;
    }
}
