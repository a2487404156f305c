/*
 * Stores per-license SOAP state in SQL Server as data-protected JSON, keyed by the uppercase hex
 * SHA-256 of the license key, and reads the central installation row (Id=1) to find the selected
 * license and its customer name. Plain readers open their own connection and take no lock. Update
 * and Provision open a transaction and take one shared, transaction-owned application lock before
 * they read or write, so refreshes and activations run one at a time across processes. Write is an
 * update-then-insert upsert that stores under the hashed id. Queries first check that their tables
 * exist and yield no value when they are missing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WebSoapLicenseStore(
    ErpDatabaseSettings settings,
    IDataProtectionProvider protection
)
{
    /// <summary>
    /// Protect and Unprotect both use this purpose string, so payloads protected under another
    /// purpose or key ring cannot be unprotected here; changing the string makes existing rows
    /// unreadable.
    /// </summary>
    private readonly IDataProtector protector = protection.CreateProtector(
        "Quantum.WebApp.SoapLicenseState.v1");

    /// <summary>
    /// Deterministic, so the same key always maps to the same row: 32 digest bytes become 64
    /// uppercase hex characters, which fit the nvarchar(100) parameters used below.
    /// </summary>
    internal static string Handle(string key)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(digest);
    }

    internal async Task<string?> CustomerName(
        string licenseKey,
        CancellationToken ct
    )
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        // sp_executesql compiles the inner SELECT only when both tables exist. A match needs the
        // installation row Id=1 to hold this key's handle and both rows to have Source 'Web App'.
        command.CommandText =
            "IF OBJECT_ID(N'dbo.WebCenterLicenseInstallation',N'U') IS NOT NULL\r\n" +
            "   AND OBJECT_ID(N'dbo.WebLicenseRegistrationCustomer',N'U') IS NOT NULL\r\n" +
            "    EXEC sp_executesql N'SELECT c.CenterCustomerName FROM dbo.WebCenterLicenseInstallation i\r\n" +
            "        JOIN dbo.WebLicenseRegistrationCustomer c ON c.RegistrationNumber=i.RegistrationNumber\r\n" +
            "        WHERE i.Id=1 AND i.LicenseHandle=@handle AND i.Source=N''Web App'' AND c.Source=N''Web App''',\r\n" +
            "        N'@handle nvarchar(100)',@handle=@hash\r\n" +
            "ELSE SELECT CAST(NULL AS nvarchar(500))";
        command.Parameters.AddWithValue("@hash", Handle(licenseKey));
        var value = await command.ExecuteScalarAsync(ct) as string;
        // A missing row, NULL or whitespace-only name all return null; otherwise the name is
        // trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Runs inside the caller's transaction when one is given. It matches a row stored under either
    /// the raw id or its hash, and the ORDER BY ranks the hashed row first, so TOP(1) picks it when
    /// both exist.
    /// </summary>
    private async Task<WebSoapLicenseState?> Read(
        SqlConnection connection,
        SqlTransaction? transaction,
        string id,
        CancellationToken ct
    )
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        command.CommandText =
            "IF OBJECT_ID(N'dbo.WebSoapLicenseState',N'U') IS NOT NULL " +
            "EXEC sp_executesql N'SELECT TOP(1) ProtectedState FROM dbo.WebSoapLicenseState " +
            "WHERE LicenseId IN(@key,@hash) ORDER BY CASE WHEN LicenseId=@hash THEN 0 ELSE 1 END',N'@key nvarchar(100),@hash nvarchar(100)',@key=@id,@hash=@handle " +
            "ELSE SELECT CAST(NULL AS nvarchar(max))";
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@handle", Handle(id));
        // A missing table, no matching row and a NULL ProtectedState (DBNull is not a string) all
        // give null.
        if (await command.ExecuteScalarAsync(ct) is not string protectedState)
        {
            return null;
        }

        // Unprotect throws when the payload was protected under other keys. A stored JSON null
        // deserializes to null and is turned into an InvalidDataException.
        var plain = protector.Unprotect(protectedState);
        return JsonSerializer.Deserialize<WebSoapLicenseState>(plain) ??
               throw new InvalidDataException("Lisans durumu okunamadı.");
    }

    /// <summary>
    /// Has three outcomes. A missing table or no Id=1 row leaves ExecuteScalar with null, so null
    /// is returned. An installation row without a matching state row gives DBNull through the LEFT
    /// JOIN and throws. Otherwise the decrypted LicenseId is returned.
    /// </summary>
    internal async Task<string?> SelectedLicense(CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        command.CommandText =
            "IF OBJECT_ID(N'dbo.WebCenterLicenseInstallation',N'U') IS NULL SELECT CAST(NULL AS nvarchar(max)) WHERE 1=0 " +
            "ELSE EXEC(N'SELECT s.ProtectedState FROM dbo.WebCenterLicenseInstallation i " +
            "LEFT JOIN dbo.WebSoapLicenseState s ON s.LicenseId=i.LicenseHandle WHERE i.Id=1')";
        var value = await command.ExecuteScalarAsync(ct);
        if (value is DBNull)
        {
            throw new InvalidDataException("Merkez lisans kurulum durumu eksik.");
        }

        if (value is not string protectedState)
        {
            return null;
        }

        var plain = protector.Unprotect(protectedState);
        var state = JsonSerializer.Deserialize<WebSoapLicenseState>(plain);
        // A null state or a null LicenseId both throw.
        return state?.LicenseId ??
               throw new InvalidDataException("Merkez lisans durumu okunamadı.");
    }

    /// <summary>
    /// Reads without a transaction or lock, so the result may already be stale when used.
    /// </summary>
    internal async Task<WebSoapLicenseState?> Read(string id, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        return await Read(connection, null, id, ct);
    }

    /// <summary>
    /// Takes the lock before reading, so two callers cannot both read the same state and overwrite
    /// each other. The callback receives null when nothing is stored and runs while the lock is
    /// held. If it throws, the undisposed transaction rolls back and nothing is written.
    /// </summary>
    internal async Task<WebSoapLicenseState?> Update(
        string id,
        Func<WebSoapLicenseState?, Task<WebSoapLicenseState>> update,
        CancellationToken ct
    )
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        await Lock(connection, transaction, ct);
        var current = await Read(connection, transaction, id, ct);
        var next = await update(current);
        await Write(connection, transaction, id, next, ct);
        await transaction.CommitAsync(ct);
        return next;
    }

    /// <summary>
    /// Every caller uses the same resource name, so the lock covers all licenses at once. It is
    /// released on commit or rollback, and the wait lasts up to 12000 ms. A negative result, such
    /// as a timeout, raises error 51002, which reaches the caller as a SqlException.
    /// </summary>
    private async Task Lock(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken ct
    )
    {
        await using var gate = connection.CreateCommand();
        gate.Transaction = transaction;
        gate.CommandTimeout = settings.CommandTimeoutSeconds;
        gate.CommandText =
            "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'Web App SOAP license refresh',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=12000; IF @r<0 THROW 51002,'Web App license refresh busy.',1;";
        await gate.ExecuteNonQueryAsync(ct);
    }

    private async Task Write(
        SqlConnection connection,
        SqlTransaction transaction,
        string id,
        WebSoapLicenseState next,
        CancellationToken ct
    )
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        // Runs only under the application lock, so two writers cannot both miss the UPDATE and
        // insert duplicates. Because the row is keyed by Handle(id), a later Read(id) finds it
        // through its hashed match.
        command.CommandText =
            "UPDATE dbo.WebSoapLicenseState SET ProtectedState=@state,UpdatedAt=SYSUTCDATETIME(),Source=N'Web App' WHERE LicenseId=@id;\r\n" +
            "IF @@ROWCOUNT=0 INSERT dbo.WebSoapLicenseState(LicenseId,ProtectedState,UpdatedAt,Source) VALUES(@id,@state,SYSUTCDATETIME(),N'Web App');";
        command.Parameters.AddWithValue("@id", Handle(id));
        command.Parameters.AddWithValue("@state", protector.Protect(JsonSerializer.Serialize(next)));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Calls activate under the lock and checks the result with WebSoapLicenseRules.CanUse against
    /// its own fields and the current UTC time. On rejection it throws before anything is written.
    /// </summary>
    internal async Task Provision(
        Func<Task<WebSoapLicenseState>> activate,
        string centerUser,
        string registration,
        CancellationToken ct
    )
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        await Lock(connection, transaction, ct);
        var state = await activate();
        if (!WebSoapLicenseRules.CanUse(
            state,
            state.LicenseId,
            state.ServerIdentity,
            state.SqlIdentity,
            DateTimeOffset.UtcNow
        ))
        {
            throw new InvalidDataException("Aktivasyon sonucu geçersiz.");
        }

        // Write hashes state.LicenseId, and the same hash goes into LicenseHandle below. That
        // makes SelectedLicense's join and CustomerName's filter match, and one commit changes
        // both rows together.
        await Write(connection, transaction, state.LicenseId, state, ct);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        command.CommandText =
            "UPDATE dbo.WebCenterLicenseInstallation SET LicenseHandle=@handle,CenterUser=@user,RegistrationNumber=@number,ActivatedAtUtc=SYSUTCDATETIME(),Source=N'Web App' WHERE Id=1; " +
            "IF @@ROWCOUNT=0 INSERT dbo.WebCenterLicenseInstallation(Id,LicenseHandle,CenterUser,RegistrationNumber,ActivatedAtUtc,Source) VALUES(1,@handle,@user,@number,SYSUTCDATETIME(),N'Web App');";
        command.Parameters.AddWithValue("@handle", Handle(state.LicenseId));
        command.Parameters.AddWithValue("@user", centerUser);
        command.Parameters.AddWithValue("@number", registration);
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
