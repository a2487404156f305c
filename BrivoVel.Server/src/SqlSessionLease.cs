/*
 * Holds an exclusive SQL Server application lock on a resource name for the connection's session.
 * Acquire calls sp_getapplock with a zero timeout, so a lock held elsewhere fails at once with
 * CardRuleException instead of waiting. Because the owner is Session, the lock is not tied to any
 * transaction and stays until DisposeAsync releases it on the same connection.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SqlSessionLease : IAsyncDisposable
{
    private readonly SqlConnection connection;
    private readonly string resource;

    public SqlSessionLease(SqlConnection connection, string resource)
    {
        this.connection = connection;
        this.resource = resource;
    }

    internal static async Task<SqlSessionLease> Acquire(SqlConnection connection, string resource, CancellationToken ct)
    {
        var lockService = new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0;SELECT @r;", connection);
        using (lockService)
        {
            lockService.Parameters.AddWithValue("@resource", resource);
            var result = await lockService.ExecuteScalarAsync(ct);
            // sp_getapplock returns 0 or 1 on success and a negative code when the lock is not
            // granted.
            if (Convert.ToInt32(result) < 0)
                throw new CardRuleException("Bu belge başka bir işlemde. İşlem bitince durumunu sorgulayın.");
            return new(connection, resource);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Release is attempted only on an open connection; otherwise disposal does nothing.
        if (connection.State != System.Data.ConnectionState.Open) return;
        try
        {
            var release = new SqlCommand("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'", connection);
            using (release)
            {
                release.Parameters.AddWithValue("@resource", resource);
                // CancellationToken.None keeps a cancelled request from skipping the release.
                await release.ExecuteNonQueryAsync(CancellationToken.None);
            }
        }
        catch (SqlException)
        {
            // If the lock could not be released, the pooled connection is
            // discarded so the lock cannot leak into an unrelated request.
            SqlConnection.ClearPool(connection);
        }
    }
}
