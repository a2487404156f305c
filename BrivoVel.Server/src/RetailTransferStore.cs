/*
 * Records for saved transfer settings and for transfer run requests.
 */
namespace BrivoVel.Server;

internal sealed record RetailTransferSettings(int Id, string Path, int? Type, string Version);
internal sealed record RetailTransferRun(string Scope, Guid RequestId, string Machine, string Version, int Type = 0, bool ChangedOnly = false);
