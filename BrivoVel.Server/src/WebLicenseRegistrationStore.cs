/*
 * Stores and looks up web license registrations in the system database. Read first checks that the
 * three registration tables exist, then joins draft, customer-mapping and agreement-acceptance
 * rows for one server, customer and user. Register runs its steps in one transaction under an
 * exclusive application lock. It executes an embedded SQL script, reuses or creates the server's
 * draft registration number, optionally maps a customer to it, and records each accepted agreement
 * document. Each method opens its own connection from the system connection string and applies the
 * configured command timeout.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Reflection;

namespace BrivoVel.Server;

sealed class WebLicenseRegistrationStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Returns null when the tables are absent or when no row matches all four filters. Otherwise
    /// it returns one result holding the registration number and every matched agreement
    /// acceptance.
    /// </summary>
    internal async Task<StoredLicenseRegistration?> Read(string server, VerifiedLicenseAccount account, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var exists = connection.CreateCommand();
        exists.CommandTimeout = settings.CommandTimeoutSeconds;
        exists.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.WebLicenseRegistrationDraft',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebLicenseRegistrationCustomer',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebLicenseServerAgreementAcceptance',N'U') IS NOT NULL THEN 1 ELSE 0 END";
        // Checking first means a database without the registration tables yields null instead of
        // an invalid-object error from the join.
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) != 1) return null;
        await using var command = connection.CreateCommand();
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        command.CommandText = """
SELECT d.RegistrationNumber,a.AgreementType,a.AgreementVersion,a.AgreementSha256,a.AcceptedAtUtc
FROM dbo.WebLicenseRegistrationDraft d JOIN dbo.WebLicenseRegistrationCustomer c ON c.RegistrationNumber=d.RegistrationNumber
JOIN dbo.WebLicenseServerAgreementAcceptance a ON a.RegistrationNumber=d.RegistrationNumber
WHERE d.ServerIdentity=@server AND c.CenterCustomerId=@customer AND c.TaxNumberHash=@tax AND a.CenterUser=@user
""";
        command.Parameters.AddWithValue("@server", server);
        command.Parameters.AddWithValue("@customer", account.Customer.Id);
        command.Parameters.AddWithValue("@tax", account.Customer.TaxNumberHash);
        command.Parameters.AddWithValue("@user", account.UserName);
        string? number = null;
        List<Contracts.WebPlatformSozlesmeOnayi> agreements = [];
        await using var rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
        {
            // Every row carries a registration number, and the one kept is from the last row read;
            // each row adds one agreement.
            number = rows.GetString(0);
            // Only accepted agreements are stored here, so KabulEdildi is set to true. The SQL
            // datetime comes back without a kind and is marked as UTC.
            agreements.Add(new()
            {
                Tur = rows.GetString(1),
                Surum = rows.GetString(2),
                Sha256 = rows.GetString(3),
                KabulEdildi = true,
                KabulTarihiUtc = DateTime.SpecifyKind(rows.GetDateTime(4), DateTimeKind.Utc)
            });
        }
        // When no rows are read, number stays null, so this case returns null rather than a
        // registration with no agreements.
        return number is null ? null : new(number, [.. agreements]);
    }

    /// <summary>
    /// Repeat calls are idempotent per server. They reuse the existing draft number, keep an
    /// existing matching customer mapping, and skip agreements the user already accepted with the
    /// same type, version and hash.
    /// </summary>
    internal async Task<WebLicenseRegistration> Register(string server, string user,
        IReadOnlyList<LicenseAgreementDocument> documents, string ip, CancellationToken ct,
        MatchedLicenseCustomer? customer = null)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // Nothing is committed until the end. Any exception disposes the transaction uncommitted,
        // which rolls back every step below.
        await using var transaction = await connection.BeginTransactionAsync(ct) as SqlTransaction
            ?? throw new InvalidOperationException("SQL transaction başlatılamadı.");
        await using (var gate = connection.CreateCommand())
        {
            gate.Transaction = transaction;
            gate.CommandTimeout = settings.CommandTimeoutSeconds;
            // sp_getapplock returns a negative value when the lock is not granted within 10000 ms,
            // and that is raised as error 51003. The lock is owned by the transaction, so it is
            // released on commit or rollback. It serializes the read-then-insert of draft numbers
            // across concurrent callers.
            gate.CommandText = "DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=N'Web App license registration',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000;IF @r<0 THROW 51003,'Web App registration busy.',1;";
            await gate.ExecuteNonQueryAsync(ct);
        }
        // The embedded script runs inside the same transaction and under the lock, before any
        // table below is read. A missing resource aborts the whole registration.
        await using (var schemaStream = typeof(WebLicenseRegistrationStore).Assembly
                         .GetManifestResourceStream("Quantum.Licensing.013.sql")
                         ?? throw new InvalidOperationException("Lisans kayıt scripti eksik."))
        using (var reader = new StreamReader(schemaStream))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = settings.CommandTimeoutSeconds;
            command.CommandText = await reader.ReadToEndAsync(ct);
            await command.ExecuteNonQueryAsync(ct);
        }
        WebLicenseRegistration? registration = null;
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandTimeout = settings.CommandTimeoutSeconds;
            read.CommandText = "SELECT RegistrationNumber,CreatedAtUtc FROM dbo.WebLicenseRegistrationDraft WHERE ServerIdentity=@server";
            read.Parameters.AddWithValue("@server", server);
            await using var row = await read.ExecuteReaderAsync(ct);
            // Only the first row is read. When a draft exists, its stored number and creation time
            // are reused.
            if (await row.ReadAsync(ct))
                registration = new(row.GetString(0),
                    new DateTimeOffset(DateTime.SpecifyKind(row.GetDateTime(1), DateTimeKind.Utc)));
        }
        if (registration is null)
        {
            registration = new(LicenseAgreementRules.NewRegistrationNumber(), DateTimeOffset.UtcNow);
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandTimeout = settings.CommandTimeoutSeconds;
            insert.CommandText = "INSERT dbo.WebLicenseRegistrationDraft(ServerIdentity,RegistrationNumber,CreatedAtUtc,Source) VALUES(@server,@number,@date,N'Web App')";
            insert.Parameters.AddWithValue("@server", server);
            insert.Parameters.AddWithValue("@number", registration.Number);
            insert.Parameters.AddWithValue("@date", registration.CreatedAtUtc.UtcDateTime);
            await insert.ExecuteNonQueryAsync(ct);
        }
        if (customer is not null)
        {
            await using var mapping = connection.CreateCommand();
            mapping.Transaction = transaction;
            mapping.CommandTimeout = settings.CommandTimeoutSeconds;
            // Throws 51004 if this number is already mapped to a different customer id or tax
            // hash. The mapping is inserted only when none exists, so a repeat with the same
            // customer changes nothing. This step is skipped when customer is null.
            mapping.CommandText = "IF EXISTS(SELECT 1 FROM dbo.WebLicenseRegistrationCustomer WHERE RegistrationNumber=@number AND (CenterCustomerId<>@id OR TaxNumberHash<>@hash)) THROW 51004,'Web App registration customer mismatch.',1; IF NOT EXISTS(SELECT 1 FROM dbo.WebLicenseRegistrationCustomer WHERE RegistrationNumber=@number) INSERT dbo.WebLicenseRegistrationCustomer(RegistrationNumber,CenterCustomerId,CenterCustomerName,TaxNumberHash,Source) VALUES(@number,@id,@name,@hash,N'Web App');";
            mapping.Parameters.AddWithValue("@number", registration.Number);
            mapping.Parameters.AddWithValue("@id", customer.Id);
            mapping.Parameters.AddWithValue("@name", customer.Name);
            mapping.Parameters.AddWithValue("@hash", customer.TaxNumberHash);
            await mapping.ExecuteNonQueryAsync(ct);
        }
        // One timestamp is taken before the loop, so every document accepted in this call shares
        // the same AcceptedAtUtc.
        var acceptedAt = DateTime.UtcNow;
        foreach (var document in documents)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = settings.CommandTimeoutSeconds;
            // The existence check on number, user, type, version and hash makes the insert safe to
            // repeat. An empty documents list inserts nothing here but still commits the draft and
            // mapping.
            command.CommandText = """
IF NOT EXISTS(SELECT 1 FROM dbo.WebLicenseServerAgreementAcceptance WHERE RegistrationNumber=@number AND CenterUser=@user AND AgreementType=@type AND AgreementVersion=@version AND AgreementSha256=@hash)
INSERT dbo.WebLicenseServerAgreementAcceptance(RegistrationNumber,CenterUser,AgreementType,AgreementVersion,AgreementSha256,AgreementText,AcceptedAtUtc,ClientIp,Source)
VALUES(@number,@user,@type,@version,@hash,@text,@date,@ip,N'Web App');
""";
            command.Parameters.AddWithValue("@number", registration.Number);
            command.Parameters.AddWithValue("@user", user);
            command.Parameters.AddWithValue("@type", document.Type);
            command.Parameters.AddWithValue("@version", document.Version);
            command.Parameters.AddWithValue("@hash", document.Sha256);
            command.Parameters.AddWithValue("@text", document.Text);
            command.Parameters.AddWithValue("@date", acceptedAt);
            command.Parameters.AddWithValue("@ip", ip);
            await command.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
        return registration;
    }
}
