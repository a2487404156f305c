/*
 * Records for material voucher stock and costing requests, a per-user company context, and a
 * snapshot of a voucher's header, lines, serials, lots and lot moves. The snapshot derives a
 * version string by hashing its serialized contents.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Application.MaterialDocuments;
using BrivoVel;

namespace BrivoVel.Server;

internal sealed record MaterialVoucherStockRequest(MaterialVoucherLine Line,int DocumentId,int Type,DateTime Date,int WarehouseId,int TargetWarehouseId = 0);
internal sealed record MaterialVoucherStocksRequest(int[] MaterialIds,int DocumentId,int Type,DateTime Date,int WarehouseId,int TargetWarehouseId = 0);
internal sealed record MaterialVoucherCostingRequest(MaterialCostingInput Input,string Scope = "",string Version = "",bool Confirmed = false);
internal sealed record MaterialVoucherContext(string Company,int CompanyId,int UserId,string UserName,bool Admin,CustomerAccess Access)
{
  /// <summary>
  /// Joins user and company ids, so user 7 in company 3 gives "7:3".
  /// </summary>
  internal string Scope => $"{UserId}:{CompanyId}";
}
internal sealed record MaterialVoucherSnapshot(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Lines,List<Dictionary<string,object?>> Serials,List<Dictionary<string,object?>> Lots,List<Dictionary<string,object?>> LotMoves)
{
  /// <summary>
  /// The SHA-256 of the UTF-8 JSON of all five parts, as 64 uppercase hex characters; the order in
  /// which dictionary entries are enumerated affects the hash.
  /// </summary>
  internal string Version => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{Header,Lines,Serials,Lots,LotMoves})));
}
