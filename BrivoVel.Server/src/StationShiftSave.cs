/*
 * Immutable records carry station shift requests (save, credit delete, file import) and the
 * caller's company, user and access context, while the snapshot derives its own Version by hashing
 * its contents.
 */
using BrivoVel.Application;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;

namespace BrivoVel.Server;

internal sealed record StationShiftContext(
    string Company,
    int UserId,
    string UserName,
    string Scope,
    CustomerAccess Access
);

/// <summary>
/// Confirmed stays false unless the caller sets it.
/// </summary>
internal sealed record StationCreditDelete(
    int Id,
    int CreditId,
    string Scope,
    string Version,
    bool Confirmed = false
);

internal sealed record StationShiftSave(
    int Id,
    string Version,
    string Scope,
    string Department,
    int? WarehouseId,
    int? ChiefId,
    DateTime Opening,
    DateTime Closing,
    string Description,
    IReadOnlyList<int> Personnel
);

internal sealed record StationShiftSnapshot(
    Dictionary<string, object> Header,
    List<Dictionary<string, object>> Personnel
)
{
    /// <summary>
    /// Recomputed on every read: header and personnel are serialized together as UTF-8 JSON, hashed
    /// with SHA-256 and returned as 64 uppercase hex characters, so a changed value or a different
    /// dictionary entry order gives a different string.
    /// </summary>
    internal string Version =>
        Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Header, Personnel }))
        );
}

internal sealed record StationShiftImport(int Id, string Version, string Scope, byte[] File);
