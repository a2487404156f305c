/*
 * Records that carry one material count and the identity of the caller working on it. The snapshot
 * holds the header, each row list and the voucher graphs as string-keyed dictionaries. Its hash
 * gives a version that changes whenever any serialized value changes.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.Http.Features;

namespace BrivoVel.Server;

internal sealed record MaterialCountSnapshot(
    Dictionary<string, object?> Header,
    List<Dictionary<string, object?>> Lines,
    List<Dictionary<string, object?>> Mobile,
    List<Dictionary<string, object?>> Corrections,
    List<Dictionary<string, object?>> Stocks,
    List<Dictionary<string, object?>> Recounts,
    List<Dictionary<string, object?>> Vouchers,
    List<Dictionary<string, object?>> VoucherLines,
    List<MaterialCountVoucherGraph> Graphs)
{
    /// <summary>
    /// The uppercase hex SHA-256 of the record's JSON depends on dictionary insertion order as well
    /// as on the values.
    /// </summary>
    internal string Version => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this)));
}

internal sealed record MaterialCountContext(
    string Company,
    int CompanyId,
    int UserId,
    string UserName,
    bool Admin,
    CustomerAccess Access)
{
    /// <summary>
    /// UserId 7 in CompanyId 3 gives "7:3".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}";
    /// <summary>
    /// The suffix is added at most once: "Clerk" becomes "Clerk · Web App", and a name that already
    /// ends with it is kept as is.
    /// </summary>
    internal string UserLabel => UserName.EndsWith(" · Web App", StringComparison.Ordinal)
        ? UserName
        : UserName + " · Web App";
}

internal sealed record MaterialCountVoucherGraph(
    Dictionary<string, object?> Header,
    List<Dictionary<string, object?>> Lines,
    List<Dictionary<string, object?>> Serials,
    List<Dictionary<string, object?>> LotCards,
    List<Dictionary<string, object?>> LotMoves);

internal sealed record MaterialDeleteSource(string Path, string Sha256);

internal sealed record MaterialDeleteDependency(string Table, string Column);
