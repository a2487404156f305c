/*
 * Looks up a customer-specific code for a material, and defines records that hold invoice print
 * selections and a snapshot of an invoice's related rows for cancellation. The snapshot exposes a
 * hash of its serialized contents, so two snapshots can be compared to see whether anything
 * changed between reads.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Net.Http.Headers;
using ExcelDataReader;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.Authentication;

namespace BrivoVel.Server;
internal static class InvoiceCustomerMaterialCode
{
    internal static async Task<string> Read(SqlConnection connection, SqlTransaction? transaction, int timeout, int material, int customer, CancellationToken ct)
    {
        // A customer id of zero or below returns an empty string without querying.
        if (customer <= 0) return string.Empty;
        // Uses MusteriKodu1 when it is non-blank after trimming, otherwise MusteriKodu2 or an
        // empty string. When several rows match, the lowest Id wins.
        await using var q = new SqlCommand("SELECT TOP(1) CASE WHEN LTRIM(RTRIM(ISNULL(MusteriKodu1,'')))<>'' THEN MusteriKodu1 ELSE ISNULL(MusteriKodu2,'') END FROM dbo.MalzemeMusteriKodu WHERE MalzemeId=@material AND CariHesapId=@customer ORDER BY Id", connection, transaction) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@material", material);
        q.Parameters.AddWithValue("@customer", customer);
        // If no row matches or the value is NULL, the result is an empty string, never null.
        return Convert.ToString(await q.ExecuteScalarAsync(ct)) ?? string.Empty;
    }
}

internal sealed record InvoiceAccountingPrintSelection(int[] VoucherIds, int Unposted, int Missing);
internal sealed record InvoiceAccountingPrintInput(int[] InvoiceIds);
internal sealed record InvoiceCancellationState(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Movements, List<Dictionary<string, object?>> Plans, List<Dictionary<string, object?>> Linked)
{
    internal List<Dictionary<string, object?>> Serials { get; init; } = [];
    internal List<Dictionary<string, object?>> SerialCards { get; init; } = [];
    internal InvoiceSettlementState Settlement { get; init; }
    internal InvoiceCancellationParty Party { get; init; }
    internal List<Dictionary<string, object?>> ConsignmentDispatches { get; init; } = [];
    internal List<Dictionary<string, object?>> ConsignmentHeaders { get; init; } = [];
    internal int[] NonInvoiceConsignmentHeaders { get; init; } = [];
    internal InvoiceLegacyPartyMapping LegacyParty { get; set; }
    internal InvoiceLegacyRetailState LegacyRetail { get; set; }
    internal InvoiceLegacyRestoreState LegacyRestore { get; set; }
    internal Dictionary<int, List<Dictionary<string, object?>>> LinkedDetails { get; init; } = [];
    internal SalesContractInvoiceLink Contract { get; init; }
    internal List<Dictionary<string, object?>> ContractDebts { get; init; } = [];
    /// <summary>
    /// Recomputed on every access as 64 uppercase hex characters of SHA-256 over the JSON of the
    /// listed members. A new member changes this value only if it is added to the anonymous object.
    /// </summary>
    internal string Version => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Header, Lines, Movements, Plans, Linked, LinkedDetails, Serials, SerialCards, Settlement, Party, LegacyParty, Contract, ContractDebts, ConsignmentDispatches, ConsignmentHeaders, NonInvoiceConsignmentHeaders, LegacyRetail, LegacyRestore })));
}
