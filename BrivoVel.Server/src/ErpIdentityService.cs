/*
 * Authenticates ERP users against dbo.Kullanicilar and answers permission questions about them.
 * Each method opens its own connection from the system connection string and applies the
 * configured command timeout. AuthenticateAsync and FindAsync build ErpIdentity values. The other
 * methods take such an identity and check company access, flags in dbo.KullaniciYetkileri, and the
 * code, department and hidden customer-type lists that form a CustomerAccess. Admin identities
 * skip every database check and get unrestricted access.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace BrivoVel.Server;

internal sealed class ErpIdentityService(ErpDatabaseSettings settings, LegacyPasswordVerifier verifier)
{
    internal async Task<ErpIdentity?> AuthenticateAsync(string user, string password, CancellationToken ct)
    {
        // Blank users and over-long inputs are rejected before any database round trip, and the
        // 100-character limit matches the NVarChar(100) parameter below.
        if (string.IsNullOrWhiteSpace(user) || user.Length > 100 || password.Length > 256)
        {
            return null;
        }

        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        using var command = new SqlCommand("SELECT TOP (1) ID,KullaniciAdi,AdiSoyadi,AdminYetki,YetkiGrubuId,ParolaKey FROM dbo.Kullanicilar WHERE KullaniciAdi=@user", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@user", SqlDbType.NVarChar, 100).Value = user;
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        string login = reader.GetString(1);
        // The ordinal comparison requires the typed name to match the stored one exactly,
        // including case, even when the lookup matched case-insensitively. A NULL ParolaKey fails
        // the login, and the verifier is given the stored login.
        if (!string.Equals(user, login, StringComparison.Ordinal) || reader.IsDBNull(5) || !verifier.Matches(login, password, reader.GetString(5)))
        {
            return null;
        }

        // The display name falls back to the login when AdiSoyadi is NULL, and admin is false when
        // AdminYetki is NULL. The active company and department are left null because this query
        // does not read them.
        return new(reader.GetInt32(0), login, reader.IsDBNull(2) ? login : reader.GetString(2), !reader.IsDBNull(3) && reader.GetBoolean(3), reader.IsDBNull(4) ? null : reader.GetInt32(4), null, null);
    }

    internal async Task<ErpIdentity?> FindAsync(int id, CancellationToken ct = default)
    {
        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // When the AktifBolum column exists, the query runs through sp_executesql so the reference
        // to it is compiled only in that branch. Otherwise the same seven columns come back with a
        // NULL in its place, so the reader indexes below hold either way.
        using var command = new SqlCommand("IF COL_LENGTH(N'dbo.Kullanicilar',N'AktifBolum') IS NOT NULL EXEC sp_executesql N'SELECT ID,KullaniciAdi,AdiSoyadi,AdminYetki,YetkiGrubuId,AktifSirket,AktifBolum FROM dbo.Kullanicilar WHERE ID=@user',N'@user int',@user=@id ELSE SELECT ID,KullaniciAdi,AdiSoyadi,AdminYetki,YetkiGrubuId,AktifSirket,CAST(NULL AS nvarchar(100)) AS AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }
        return new(reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2), !reader.IsDBNull(3) && reader.GetBoolean(3), reader.IsDBNull(4) ? null : reader.GetInt32(4), reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// Admins may use any company. Other users need at least one KullaniciBolumYetki row for that
    /// company with YetkiVar=1.
    /// </summary>
    internal async Task<bool> CanUseCompanyAsync(ErpIdentity user, string company, CancellationToken ct)
    {
        if (user.Admin) return true;
        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        using var command = new SqlCommand("SELECT COUNT(*) FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@user", SqlDbType.Int).Value = user.Id;
        command.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = company;
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) > 0;
    }

    /// <summary>
    /// Requires company access and then the Oku flag of the permission row for program, which
    /// defaults to "4-1-1", before returning the scope from CustomerScopeAsync. Failing either
    /// check throws rather than returning.
    /// </summary>
    internal async Task<CustomerAccess> CustomersAsync(ErpIdentity user, string company, CancellationToken ct, string program = "4-1-1")
    {
        if (user.Admin)
        {
            return new(true, [], [], []);
        }

        if (!await CanUseCompanyAsync(user, company, ct))
        {
            throw new ErpAccessDeniedException();
        }

        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@user", SqlDbType.Int).Value = user.Id;
        command.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = company;
        // A missing group becomes 0, so the query below reads the row keyed by the user's own id
        // instead of the group's. When several rows match, ORDER BY Id takes the one with the
        // lowest Id.
        command.Parameters.Add("@group", SqlDbType.Int).Value = user.GroupId ?? 0;
        command.CommandText = "SELECT TOP (1) Oku FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id";
        command.Parameters.Add("@program", SqlDbType.NVarChar, 50).Value = program;
        object? visible = await command.ExecuteScalarAsync(ct);
        // No row, a NULL Oku or a false value all deny access.
        if (visible is null or DBNull || !Convert.ToBoolean(visible))
        {
            throw new ErpAccessDeniedException();
        }
        return await CustomerScopeAsync(user, company, ct);
    }

    /// <summary>
    /// The company check comes before the admin shortcut here, but CanUseCompanyAsync already
    /// returns true for admins, so they get the same result.
    /// </summary>
    internal async Task<CustomerAccess> CustomerScopeAsync(ErpIdentity user, string company, CancellationToken ct)
    {
        if (!await CanUseCompanyAsync(user, company, ct))
        {
            throw new ErpAccessDeniedException();
        }

        if (user.Admin)
        {
            return new(true, [], [], []);
        }

        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // One command object is reused for three queries by swapping CommandText. Each reader is
        // disposed in its own block before the next query runs, since the connection holds one
        // open reader at a time.
        using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@user", SqlDbType.Int).Value = user.Id;
        command.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = company;
        // Authorization codes are not filtered by company, unlike the department query below.
        command.CommandText = "SELECT YetkiKodu FROM dbo.KullaniciYetkiKodlari WHERE KullaniciId=@user AND YetkiVar=1";
        var codes = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                if (!reader.IsDBNull(0))
                {
                    codes.Add(reader.GetString(0));
                }
            }
        }
        command.CommandText = "SELECT BolumNo FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1";
        var departments = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                if (!reader.IsDBNull(0))
                {
                    departments.Add(reader.GetString(0));
                }
            }
        }
        // If the table does not exist, the ELSE branch returns an empty result and hidden stays
        // empty. Rows with YetkiVar=0 are collected as hidden customer types.
        command.CommandText = "IF OBJECT_ID(N'dbo.KullaniciCariTuruYetki',N'U') IS NOT NULL SELECT CariTuru FROM dbo.KullaniciCariTuruYetki WHERE KullaniciId=@user AND YetkiVar=0 ELSE SELECT CAST(NULL AS smallint) WHERE 1=0";
        var hidden = new List<short>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // Convert.ToInt16 accepts whatever numeric type the column holds.
                hidden.Add(Convert.ToInt16(reader.GetValue(0)));
            }
        }
        return new(false, codes, departments, hidden);
    }

    /// <summary>
    /// Each wrapper names a flag column and a program code: customer checks default to "4-1-1",
    /// material ones use "1-1-1", sales dispatch uses "2-2-2" and customer movements use "4-2-5".
    /// </summary>
    internal Task<bool> CanWriteCustomerAsync(ErpIdentity user, bool edit, CancellationToken ct) => CustomerPermission(user, edit ? "Duzenle" : "Ekle", ct);
    internal Task<bool> CanEditMaterialAsync(ErpIdentity user, CancellationToken ct) => CustomerPermission(user, "Duzenle", ct, "1-1-1");
    internal Task<bool> CanEditSalesDispatchAsync(ErpIdentity user, CancellationToken ct) => CustomerPermission(user, "Duzenle", ct, "2-2-2");
    internal Task<bool> CanDeleteMaterialAsync(ErpIdentity user, CancellationToken ct) => CustomerPermission(user, "Cikar", ct, "1-1-1");
    internal Task<bool> CanDeleteCustomerAsync(ErpIdentity user, CancellationToken ct) => CustomerPermission(user, "Cikar", ct);
    internal Task<bool> CanReadCustomerMovementsAsync(ErpIdentity user, CancellationToken ct) => CustomerPermission(user, "Oku", ct, "4-2-5");
    internal async Task<bool> CustomerPermission(ErpIdentity user, string field, CancellationToken ct, string program = "4-1-1")
    {
        if (user.Admin)
        {
            return true;
        }
        using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // The column name cannot be a parameter, so field is inserted as a bracket-quoted
        // identifier with any ']' doubled. A null field becomes an empty name.
        using var command = new SqlCommand("SELECT TOP (1) [" + (field ?? "").Replace("]", "]]") + "] FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@program", program);
        command.Parameters.AddWithValue("@group", user.GroupId ?? 0);
        command.Parameters.AddWithValue("@user", user.Id);
        object? value = await command.ExecuteScalarAsync(ct);
        // A missing row or a NULL value yields false rather than an exception.
        return value is not null and not DBNull && Convert.ToBoolean(value);
    }
}
