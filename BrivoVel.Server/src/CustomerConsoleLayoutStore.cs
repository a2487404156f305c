/*
 * Stores layout blobs per user, company and mode, with optimistic concurrency. `Read` returns the
 * blob and its revision, or (null, 0) when the table or the row is absent. `Save` runs in one
 * serializable transaction: it locks the row, compares the stored revision (0 when absent) with
 * the caller's value, and inserts or updates at revision+1. It then writes an audit row and
 * commits. Callers pass the revision from their last `Read`.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;

namespace BrivoVel.Server;

internal sealed class CustomerConsoleLayoutStore(SqlConnection connection, int user, int company, string actor, int timeout)
{
    private SqlCommand Command(string mode, SqlTransaction? tx = null)
    {
        CustomerConsoleRules.Title(mode);
        var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        q.Parameters.Add("@user", SqlDbType.Int).Value = user;
        q.Parameters.Add("@company", SqlDbType.Int).Value = company;
        q.Parameters.Add("@mode", SqlDbType.VarChar, 12).Value = mode;
        return q;
    }
    internal async Task<(byte[]? Content, long Version)> Read(string mode, CancellationToken ct)
    {
        await using var q = Command(mode);
        // The OBJECT_ID guard yields no result set when the table does not exist, so the caller
        // gets (null, 0) instead of an error.
        q.CommandText = "IF OBJECT_ID(N'dbo.WebCustomerConsoleLayout',N'U') IS NOT NULL SELECT LayoutXml,Revision FROM dbo.WebCustomerConsoleLayout WHERE KullaniciId=@user AND SirketId=@company AND Mode=@mode";
        await using var r = await q.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? ((byte[])r[0], r.GetInt64(1)) : (null, 0);
    }
    internal async Task<long> Save(string mode, long revision, byte[] xml, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using var q = Command(mode, tx);
        q.Parameters.Add("@revision", SqlDbType.BigInt).Value = revision;
        q.Parameters.Add("@xml", SqlDbType.VarBinary, -1).Value = xml;
        // The text is cut to 230 characters so the " · Web App" suffix still fits the
        // 250-character parameter.
        q.Parameters.Add("@actor", SqlDbType.NVarChar, 250).Value = (actor.Length > 230 ? actor[..230] : actor) + " · Web App";
        // UPDLOCK with HOLDLOCK keeps the row, or the empty key range, locked until commit. Two
        // sessions holding the same revision therefore cannot both pass the check.
        q.CommandText = "SELECT Revision FROM dbo.WebCustomerConsoleLayout WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company AND Mode=@mode";
        var current = await q.ExecuteScalarAsync(ct);
        // Example: this caller read revision 3, and another session has already saved revision 4,
        // so 3 != 4 and the call fails with 409.
        if ((current == null ? 0L : Convert.ToInt64(current)) != revision)
            throw new CardRuleException("Cari konsol tasarımı başka bir oturumda değişti. Tasarımcıyı yeniden açın.", 409);
        q.CommandText = current == null
            ? "INSERT dbo.WebCustomerConsoleLayout(KullaniciId,SirketId,Mode,LayoutXml,Revision,Kaynak,DuzeltenKullaniciAdiSoyadi,DuzenlemeTarihiUtc) VALUES(@user,@company,@mode,@xml,@revision+1,N'Web App',@actor,SYSUTCDATETIME())"
            : "UPDATE dbo.WebCustomerConsoleLayout SET LayoutXml=@xml,Revision=@revision+1,Kaynak=N'Web App',DuzeltenKullaniciAdiSoyadi=@actor,DuzenlemeTarihiUtc=SYSUTCDATETIME() WHERE KullaniciId=@user AND SirketId=@company AND Mode=@mode";
        await q.ExecuteNonQueryAsync(ct);
        q.CommandText = "INSERT dbo.WebCustomerConsoleLayoutAudit(KullaniciId,SirketId,Mode,Revision,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@user,@company,@mode,@revision+1,N'Web App',@actor,SYSUTCDATETIME())";
        await q.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        // The caller keeps this value for its next `Save`.
        return revision + 1;
    }
}
