/*
 * Declares records for shift import options and sale selection, sales, and undo commands, plus a
 * state record whose Version fingerprints shift, fuel, credit, ledger, link and voucher data.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record StationShiftImportOptions(string Department, int CompanyId, bool Admin, StationAutomationSettings Settings);
internal sealed record StationSaleSelection(int Id, string Version);
internal sealed record StationSalesCommand(int Id, string Version, string Scope, string Action, int? CustomerId, IReadOnlyList<StationSaleSelection> Rows);
internal sealed record StationShiftUndo(int Id, string Version, string Scope, bool Confirmed);

internal sealed record StationAutomationState(StationShiftSnapshot Shift, List<Dictionary<string, object>> Fuel, List<Dictionary<string, object>> Credit, List<Dictionary<string, object>> Ledger, StationImportVoucherLink Link, MaterialVoucherSnapshot Voucher)
{
    /// <summary>
    /// Serializes these values to JSON, hashes them with SHA-256 and hex-encodes the 32-byte digest
    /// into 64 uppercase characters, so any change in them changes Version; a null Voucher
    /// contributes null.
    /// </summary>
    internal string Version => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Shift.Version, Fuel, Credit, Ledger, Link, voucherVersion = Voucher?.Version })));
}
