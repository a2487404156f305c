/*
 * Loads the full user row and company row from the system database by ID. Either row missing ends
 * in an access-denied exception.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Each dictionary holds one row's columns by name.
/// </summary>
internal sealed record ErpUserCompanyOptions(Dictionary<string, object?> User, Dictionary<string, object?> Company);

internal static class ErpUserCompanyOptionsReader
{
    internal static async Task<ErpUserCompanyOptions> Read(
        SqlConnection system,
        int user,
        int company,
        int timeout,
        CancellationToken ct)
    {
        var options = (await SqlRowReader.Read(
                system,
                null,
                "SELECT * FROM dbo.Kullanicilar WHERE ID=@id",
                timeout,
                ct,
                ("@id", user)))
            .SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        // Runs after the user query on the same connection, with the same timeout and token.
        var companyOptions = (await SqlRowReader.Read(
                system,
                null,
                "SELECT * FROM dbo.Sirketler WHERE ID=@id",
                timeout,
                ct,
                ("@id", company)))
            .SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        return new(options, companyOptions);
    }
}
