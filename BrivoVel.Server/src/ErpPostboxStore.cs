/*
 * Places a zipped document into the Postbox table under the name "<uuid>.zip" in one serializable
 * transaction. Repeated delivery of the same content is accepted as already done. A name that is
 * already stored with a different hash is rejected.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpPostboxStore
{
    /// <summary>
    /// hash is compared and stored as given, not recomputed from bytes. dispatched is invoked
    /// exactly once on both success paths, inside the open transaction.
    /// </summary>
    internal static async Task Deliver(
        string connection,
        string uuid,
        byte[] bytes,
        string hash,
        Action dispatched,
        int timeout,
        CancellationToken ct
    )
    {
        await using var c = new SqlConnection(connection);
        await c.OpenAsync(ct);
        var transaction =
            (SqlTransaction)
                await c.BeginTransactionAsync(
                    System.Data.IsolationLevel.Serializable,
                    ct
                );
        try
        {
            // UPDLOCK with HOLDLOCK keeps the key range for this file name locked until commit. A
            // concurrent Deliver for the same uuid waits here instead of also finding no row and
            // inserting.
            var rows = await SqlRowReader.Read(
                c,
                transaction,
                "SELECT HASH FROM dbo.POSTBOX WITH(UPDLOCK,HOLDLOCK) WHERE OPTYPE=1 AND FILENAME=@file",
                timeout,
                ct,
                ("@file", uuid + ".zip")
            );
            if (rows.Count > 0)
            {
                // Hashes are compared case-insensitively, so uppercase and lowercase hex of the
                // same digest match.
                if (
                    rows.Count != 1
                    || !string.Equals(
                        Convert.ToString(rows[0]["HASH"]),
                        hash,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    throw new Application.CardRuleException(
                        "Aynı Postbox zarf adıyla farklı içerik var.",
                        409
                    );
                dispatched();
            }
            else
            {
                await using var insert = new SqlCommand(
                    "INSERT dbo.POSTBOX(DATETIME,ENVELOPETYPE,OPTYPE,FILENAME,FILESIZE,HASH,DATA,TRYCOUNT,STATUS,LASTREQUESTTIME,CURRENTDATE) VALUES(@now,0,1,@file,@size,@hash,@data,0,0,@now,@now)",
                    c,
                    transaction
                )
                {
                    CommandTimeout = timeout,
                };
                // DATETIME, LASTREQUESTTIME and CURRENTDATE all receive the same local server
                // time.
                insert.Parameters.AddWithValue("@now", DateTime.Now);
                insert.Parameters.AddWithValue("@file", uuid + ".zip");
                insert.Parameters.AddWithValue("@size", bytes.Length);
                insert.Parameters.AddWithValue("@hash", hash);
                insert.Parameters.AddWithValue("@data", bytes);
                // On the insert path the callback runs before the insert executes and before
                // commit.
                dispatched();
                await insert.ExecuteNonQueryAsync(ct);
            }
            await transaction.CommitAsync(ct);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
