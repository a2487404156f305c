using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Reads the decimal scale of the BrmFiyati column in one of three detail tables, for example 4 for
/// decimal(18,4).
/// </summary>
internal static class ErpPricePrecision
{
    internal static async Task<int> Read(
        SqlConnection connection,
        string table,
        CancellationToken ct,
        SqlTransaction? transaction = null
    )
    {
        // Only these three names are accepted, so the "dbo." prefix below can produce no other
        // object name.
        if (
            table is not ("BelgeDetaylari" or "SiparisDetaylari" or "TeklifDetaylari")
        )
            throw new ArgumentException("Fiyat hassasiyeti tablosu geçersiz.");
        await using var command = new SqlCommand(
            "SELECT scale FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name='BrmFiyati'",
            connection,
            transaction
        );
        command.Parameters.AddWithValue("@table", "dbo." + table);
        var value = await command.ExecuteScalarAsync(ct);
        // No row (unknown table or no BrmFiyati column) or a null scale ends in ArgumentException
        // instead of a default precision.
        if (value is null or DBNull)
            throw new ArgumentException("ERP birim fiyat alanının hassasiyeti okunamadı.");
        return Convert.ToInt32(value);
    }
}
