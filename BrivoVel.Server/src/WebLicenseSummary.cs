/*
 * Carries the license package, user and client counts, mobile limit, modules and expiry, plus
 * customer and session-view fields.
 */
using System.Xml.Serialization;

namespace BrivoVel.Server;

internal sealed record WebLicenseSummary(string? Package,int UserLimit,int ActiveClients,int? MobileUserLimit,
    string[] Modules,DateTimeOffset? ExpiresUtc)
{ public string? VersionUpdateEnd { get; init; }
  public string? CustomerName { get; init; }
  public bool CanViewSessions { get; init; }
}
