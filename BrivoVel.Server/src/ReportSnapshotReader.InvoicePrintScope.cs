/*
 * Fingerprints an invoice's print data by reading it under a repeatable-read transaction and
 * hashing it with the company number and active user id.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    private readonly FormMenu shared;
    private readonly InvoiceEditorService invoices;

    private async Task<string> InvoicePrintScope(ReportPrintFilter input, CancellationToken ct)
    {
        using var connection = shared.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Repeatable read stops rows already read from changing while the record loads.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var value = await invoices.InvoicePrintRecord(connection, transaction, InvoiceKind(input), input.DocumentId, ct);
        var json = JsonSerializer.SerializeToUtf8Bytes(new { shared.SirketNo, shared.AktifKullanici.Id, value.Header, Lines = value.Rows });
        // Returns a 64-character uppercase hex digest that changes whenever the company, user,
        // header or rows differ.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(json));
    }
}
