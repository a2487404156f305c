/*
 * Writes one row to a dbo table on the caller's connection and transaction. With id > 0 it updates
 * the row whose key column equals id and returns id. Otherwise it inserts and returns
 * SCOPE_IDENTITY from the same batch. Table and column names are bracket-quoted through Quote, and
 * each value becomes a parameter @v0, @v1, … in key order. With decimalScale set, decimals are cut
 * to that scale rather than rounded. WriteSourceReceipt picks that scale from the table name.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlRecordWriter
{
    /// <summary>Callers build the values inline as new() { [column] = value }.</summary>
    internal static Task<int> Write(SqlConnection c, SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, int timeout, CancellationToken ct,
        byte? decimalScale = null, byte? decimalPrecision = null) => Write(c, t, table, key, id, (IReadOnlyDictionary<string, object?>)values, timeout, ct, decimalScale, decimalPrecision);
    /// <summary>
    /// The Dictionary overload forwards here by casting to IReadOnlyDictionary; without the cast it
    /// would pick itself again.
    /// </summary>
    internal static async Task<int> Write(SqlConnection c, SqlTransaction t, string table, string key, int id,
        IReadOnlyDictionary<string, object?> values, int timeout, CancellationToken ct,
        byte? decimalScale = null, byte? decimalPrecision = null)
    {
        var binaryNulls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The metadata query runs only when some value is null. Its column names are then sent as
        // typed varbinary NULLs, because an untyped AddWithValue NULL is sent as nvarchar, which
        // SQL Server won't implicitly convert to binary.
        if (values.Any(p => p.Value is null or DBNull))
        {
            var schema = new SqlCommand("SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND system_type_id IN(34,165,173)", c, t) { CommandTimeout = timeout };
            using (schema)
            {
                schema.Parameters.AddWithValue("@table", "dbo." + table);
                using var reader = await schema.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct)) binaryNulls.Add(reader.GetString(0));
            }
        }

        var command = new SqlCommand("", c, t) { CommandTimeout = timeout };
        try
        {
            var fields = values.Keys.ToArray();
            for (int i = 0; i < fields.Length; i++)
            {
                // Both null and DBNull end up as DBNull.Value here.
                var value = values[fields[i]] ?? DBNull.Value;
                if (value is DBNull && binaryNulls.Contains(fields[i]))
                {
                    command.Parameters.Add("@v" + i, SqlDbType.VarBinary, -1).Value = DBNull.Value;
                }
                else if (value is Stream stream)
                {
                    // A Stream is bound as varbinary(max), and SqlClient reads it while the
                    // command executes.
                    command.Parameters.Add("@v" + i, SqlDbType.VarBinary, -1).Value = stream;
                }
                else if (value is decimal amount && decimalScale.HasValue)
                {
                    byte scale = decimalScale.Value;
                    byte precision = decimalPrecision ?? 18;
                    // Allowed settings are a scale of at most 18 and a precision from 1 to 28 that
                    // is not below the scale. Precision defaults to 18.
                    if (scale > 18 || precision < scale || precision is < 1 or > 28)
                        throw new ArgumentOutOfRangeException(nameof(decimalScale));
                    decimal factor = 1;
                    // factor is 10^scale; with scale 5 it is 100000.
                    for (int fraction = 0; fraction < scale; fraction++) factor *= 10;
                    var cappedAmount = amount;
                    var parameter = command.Parameters.Add("@v" + i, SqlDbType.Decimal);
                    parameter.Precision = precision;
                    parameter.Scale = scale;
                    // Truncates toward zero: with scale 5, 1.234567 times 100000 is 123456.7,
                    // which truncates to 123456 and gives 1.23456. A product beyond decimal's
                    // range throws OverflowException.
                    parameter.Value = decimal.Truncate(cappedAmount * factor) / factor;
                }
                else command.Parameters.AddWithValue("@v" + i, value);
            }
            if (id > 0)
            {
                command.Parameters.AddWithValue("@id", id);
                command.CommandText = $"UPDATE dbo.{Quote(table)} SET {string.Join(',', fields.Select((f, i) => $"{Quote(f)}=@v{i}"))} WHERE {Quote(key)}=@id";
                int rows = await command.ExecuteNonQueryAsync(ct);
                // Any count other than exactly one affected row, zero or several, raises
                // CardRuleException.
                if (rows != 1) throw new CardRuleException("Kayıt güncellenemedi; işlem geri alındı.");
                return id;
            }
            // SELECT SCOPE_IDENTITY() in the same batch returns the identity created by this
            // INSERT.
            command.CommandText = $"INSERT dbo.{Quote(table)}({string.Join(',', fields.Select(Quote))}) VALUES({string.Join(',', fields.Select((_, i) => "@v" + i))});SELECT CAST(SCOPE_IDENTITY() AS int);";
            return Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        }
        finally { command.Dispose(); }
    }

    /// <summary>
    /// Maps the receipt tables to scale 5, the movement tables to scale 8, and rejects any other
    /// table with ArgumentException. Precision is fixed at 28.
    /// </summary>
    internal static Task<int> WriteSourceReceipt(SqlConnection c, SqlTransaction t, string table, string key, int id,
        IReadOnlyDictionary<string, object?> values, int timeout, CancellationToken ct)
    {
        byte scale = table switch
        {
            "KasaFisleri" or "CariHareketFisleri" or "BankaFisleri" => 5,
            "CariHareketleri" or "BankaHareketleri" => 8,
            _ => throw new ArgumentException("Kaynak fiş tablosu geçersiz.")
        };
        return Write(c, t, table, key, id, values, timeout, ct, scale, 28);
    }

    /// <summary>
    /// Doubles any ']' so the name cannot close the bracket early; "a]b" becomes "[a]]b]".
    /// </summary>
    internal static string Quote(string field) => "[" + field.Replace("]", "]]") + "]";
}
