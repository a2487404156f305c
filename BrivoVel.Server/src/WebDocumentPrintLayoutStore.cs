/*
 * Reads and saves print layout bytes per company and form in a SQL table, and uses a
 * caller-supplied fallback when the table or row is missing. Save uses optimistic concurrency: the
 * caller passes the version of the layout it last read. Under a session lease and a serializable
 * transaction, the current bytes are hashed and compared with that version before the upsert. The
 * audit callback then runs in the same transaction. Read and Save should get the same fallback so
 * that their versions agree.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class WebDocumentPrintLayoutStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Uppercase hex SHA-256 of the bytes, so identical layouts always give the same version
    /// string.
    /// </summary>
    internal static string Version(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    internal async Task<byte[]> Read(string formKey, Func<Task<byte[]>> fallback, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // OBJECT_ID yields NULL for a missing table, so Read falls back instead of failing.
        await using var check = new SqlCommand("SELECT OBJECT_ID('dbo.WebDocumentPrintLayout','U')", c);
        if (await check.ExecuteScalarAsync(ct) is not null and not DBNull)
        {
            var rows = await SqlRowReader.Read(c, null, "SELECT LayoutXml FROM dbo.WebDocumentPrintLayout WHERE SirketKodu=@company AND FormKey=@form", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@form", formKey));
            // Only an exact single match is used; zero rows fall through to the fallback.
            if (rows.Count == 1) return (byte[])rows[0]["LayoutXml"];
        }
        return await fallback();
    }
    internal async Task Save(string formKey, string version, byte[] bytes, Func<Task<byte[]>> fallback, Func<SqlConnection, SqlTransaction, Task> audit, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A lease keyed by company and form serializes concurrent saves of one layout, and it is
        // released after the transaction is disposed.
        await using var lease = await SqlSessionLease.Acquire(c, "Web App DocumentLayout:" + menu.SirketNo + ":" + formKey, ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await using (var check = new SqlCommand("SELECT OBJECT_ID('dbo.WebDocumentPrintLayout','U')", c, t))
            if (await check.ExecuteScalarAsync(ct) is null or DBNull)
            {
                // On the first save the table is created from the script inside the same
                // transaction.
                var script = await System.IO.File.ReadAllTextAsync(System.IO.Path.Combine(AppContext.BaseDirectory, "Configuration", "024-WebDocumentPrintLayout.sql"), ct);
                await using var install = new SqlCommand(script, c, t); await install.ExecuteNonQueryAsync(ct);
            }
        // UPDLOCK plus HOLDLOCK keep the row or key range locked until commit, so nothing can
        // change it between the compare and the write.
        var rows = await SqlRowReader.Read(c, t, "SELECT LayoutXml FROM dbo.WebDocumentPrintLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FormKey=@form", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@form", formKey));
        var current = rows.Count == 1 ? (byte[])rows[0]["LayoutXml"] : await fallback();
        // A stale version aborts the save, and the uncommitted transaction is rolled back on
        // dispose.
        if (Version(current) != version) throw new BrivoVel.Application.CardRuleException("Matbu tasarım başka bir işlemde değişti. Yenileyin.", 409, null);
        // Update first; @@ROWCOUNT 0 means there is no row yet, so it inserts instead.
        await SqlRowReader.Read(c, t, "UPDATE dbo.WebDocumentPrintLayout SET LayoutXml=@xml,UserId=@user,UserName=@name,UpdatedAt=@now WHERE SirketKodu=@company AND FormKey=@form;IF @@ROWCOUNT=0 INSERT dbo.WebDocumentPrintLayout(SirketKodu,FormKey,LayoutXml,UserId,UserName,UpdatedAt)VALUES(@company,@form,@xml,@user,@name,@now)", settings.CommandTimeoutSeconds, ct, ("@xml", bytes), ("@user", menu.AktifKullanici.Id), ("@name", menu.AktifKullanici.DisplayName + " · Web App"), ("@now", DateTime.Now), ("@company", menu.SirketNo), ("@form", formKey));
        // The audit runs before commit, so a failing audit also undoes the layout write.
        await audit(c, t); await t.CommitAsync(ct);
    }
}
