/*
 * Declares four immutable positional records for cheque tracking: item rows keyed by string, a
 * scope string, and, depending on the record, people, versions, ids, rate or visibility flags.
 */
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record ChequeCardGuide(Dictionary<string, object>[] Items, string Scope, object[] People, string[] Lawyers, bool Admin);
internal sealed record ChequeStatusRepair(string Scope, string Version, int[] Ids);
internal sealed record ChequeBankAudit(string Text);
internal sealed record ChequeTrackingSnapshot(Dictionary<string, object>[] Items, string Scope, string Version, object[] People, object[] Projects, decimal? Rate, bool CanHidden, bool ActualVisibility);
