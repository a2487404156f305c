/*
 * Reads the company list from the system database and turns a company id into a connection string
 * for that company's business data. ResolveAsync requires a non-blank company code. It keeps the
 * system connection string but switches the catalog to the company's own database when that is
 * flagged, or otherwise to the configured shared database if one is set.
 * VerifyCompanyConnectionAsync resolves the id and opens a connection to check the result. The
 * overload that takes a connection and a transaction lets a caller resolve inside work that is
 * already open.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace BrivoVel.Server;

internal sealed record CompanyChoice(
    int Id,
    string Code,
    string Name,
    int? Year,
    bool IsDefault = false);

internal sealed class SqlCompanyCatalog(ErpDatabaseSettings settings)
{
    internal async Task VerifyCompanyConnectionAsync(int id, CancellationToken ct)
    {
        var (connectionString, _) = await ResolveAsync(id, ct);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
    }

    internal async Task<IReadOnlyList<CompanyChoice>> ListAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // Newest year comes first, and ties are ordered by code and then by ID.
        await using var command = new SqlCommand(
            "SELECT ID,SirketKodu,Adi,[Yıl] FROM dbo.Sirketler ORDER BY [Yıl] DESC,SirketKodu,ID", connection)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        await using var reader = await command.ExecuteReaderAsync(ct);
        var companies = new List<CompanyChoice>();
        while (await reader.ReadAsync(ct))
            companies.Add(new CompanyChoice(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                reader.IsDBNull(3) ? null : Convert.ToInt32(reader.GetValue(3))));
        return companies;
    }

    internal async Task<(string ConnectionString, string SectorCode)> ResolveAsync(int id, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        return await ResolveAsync(connection, null, id, ct);
    }

    /// <summary>
    /// The transaction may be null. When it is given, SqlClient requires it to belong to the given
    /// connection.
    /// </summary>
    internal async Task<(string ConnectionString, string SectorCode)> ResolveAsync(
        SqlConnection connection, SqlTransaction? transaction, int id, CancellationToken ct)
    {
        await using var command = new SqlCommand(
            "SELECT SirketKodu,DatabaseAyri,SqlDatabaseName FROM dbo.Sirketler WHERE ID=@id", connection, transaction)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("Seçilen şirket bulunamadı.");
        var code = reader.IsDBNull(0) ? "" : reader.GetString(0);
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Şirket kodu boş; sorgu yapılmadı.");

        // A null DatabaseAyri counts as a shared database.
        var separateDatabase = !reader.IsDBNull(1) && Convert.ToBoolean(reader.GetValue(1));
        // Server and credentials come from the system string, and only InitialCatalog may change.
        var builder = new SqlConnectionStringBuilder(settings.SystemConnectionString);
        if (separateDatabase)
        {
            if (reader.IsDBNull(2) || string.IsNullOrWhiteSpace(reader.GetString(2)))
                throw new InvalidOperationException("Şirketin ayrı veritabanı adı tanımlanmamış.");
            builder.InitialCatalog = reader.GetString(2).Trim();
        }
        else if (!string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase))
            builder.InitialCatalog = settings.SharedBusinessDatabase.Trim();
        // The company code is returned as the second value, named SectorCode.
        return (builder.ConnectionString, code);
    }
}
