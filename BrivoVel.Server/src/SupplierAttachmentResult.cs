/*
 * Sends one supplier meeting document as a download inside a serializable transaction. It first
 * reads the document's meeting id, file name and byte length, then opens that meeting through
 * SupplierMeetingStore with the caller's access, and only afterwards streams the Belge column
 * through a sequential reader. Access and SQL failures become 403 and 503 problems only while no
 * response bytes have been written.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

/// <summary>
/// Streams supplier meeting documents in bounded chunks so large files do not
/// need to be buffered in application memory. The meeting access check runs
/// before any byte is sent.
/// </summary>
internal sealed class SupplierAttachmentResult : IResult
{
    /// <summary>
    /// Called once per ExecuteAsync; the connection it returns is opened and disposed there.
    /// </summary>
    private readonly Func<SqlConnection> _connection;
    private readonly string _company;
    private readonly CustomerAccess _access;
    private readonly int _timeout;
    private readonly int _id;

    public SupplierAttachmentResult(Func<SqlConnection> connection, string company,
        CustomerAccess access, int timeout, int id)
    {
        _connection = connection;
        _company = company;
        _access = access;
        _timeout = timeout;
        _id = id;
    }

    public async Task ExecuteAsync(HttpContext context)
    {
        // Tied to the client connection, so an aborted download cancels opening, both queries and
        // the commit.
        CancellationToken ct = context.RequestAborted;
        try
        {
            using SqlConnection connection = _connection();
            await connection.OpenAsync(ct);
            using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
                System.Data.IsolationLevel.Serializable, ct);
            // HOLDLOCK under the serializable transaction keeps this row stable until commit, so
            // the name and length read here match the bytes the second query streams.
            var rows = await SqlRowReader.Read(connection, transaction,
                "SELECT TedarikciGorusmeId,DosyaAdi,DATALENGTH(Belge) Length FROM dbo.TedarikciGorusmeDokumanBelge WITH(HOLDLOCK) WHERE Id=@id",
                _timeout, ct, ("@id", _id));
            // A missing document row throws the same exception as denied access, so an unknown id
            // also answers 403.
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            await new SupplierMeetingStore(connection, _company, _timeout, _access)
                .Open(Convert.ToInt32(row["TedarikciGorusmeId"]), transaction, ct);
            var command = new SqlCommand(
                "SELECT Belge FROM dbo.TedarikciGorusmeDokumanBelge WHERE Id=@id",
                connection, transaction)
            { CommandTimeout = _timeout };
            using (command)
            {
                command.Parameters.AddWithValue("@id", _id);
                // SequentialAccess lets GetStream read the binary column in pieces instead of
                // loading it whole.
                await using var reader = await command.ExecuteReaderAsync(
                    System.Data.CommandBehavior.SequentialAccess, ct);
                if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
                // A NULL Belge is sent as an empty body.
                await using var stream = reader.IsDBNull(0) ? new MemoryStream() : reader.GetStream(0);
                // Content-Length comes from the earlier DATALENGTH.
                if (row["Length"] != null) context.Response.ContentLength = Convert.ToInt64(row["Length"]);
                await Results.Stream(
                    stream, "application/octet-stream",
                    Path.GetFileName(Convert.ToString(row["DosyaAdi"]) ?? "belge")).ExecuteAsync(context);
                // The reader is closed before committing, because the transaction cannot commit
                // while a reader is open on the connection.
                await reader.DisposeAsync();
                await transaction.CommitAsync(ct);
            }
        }
        catch (ErpAccessDeniedException) when (!context.Response.HasStarted)
        {
            // These filters apply only before the response starts; once headers are sent,
            // exceptions propagate instead.
            await Results.Problem(statusCode: 403, title: "Bu görüşme belgesine erişim yetkiniz yok.").ExecuteAsync(context);
        }
        catch (SqlException) when (!context.Response.HasStarted)
        {
            await Results.Problem(statusCode: 503, title: "Web App · Görüşme belgesi indirilemedi.").ExecuteAsync(context);
        }
    }
}
