/*
 * Defines immutable request and data records for the LantekNew endpoints: tickets, creation
 * requests carrying sheet ids, job lookups, settings commands, and a snapshot of row dictionaries
 * whose sheet rows are turned into typed sheet models.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record LantekNewTicket(string Scope, string Job, string Stamp, string Settings, DateTime Expires);
internal sealed record LantekNewCreate(string Ticket, int[] Sheets, int RequestId, bool QuantityMode = false, bool AllowLinkedRequest = false);
internal sealed record LantekNewJob(string Job);
internal sealed record LantekNewSettingsCommand(string Scope, string Version, string Server, string Database, string User, string Password = "", string MaterialCode = "", int? PricePrecision = null, bool ClearPassword = false);

internal sealed record LantekNewSnapshot(List<Dictionary<string, object?>> Parts, List<Dictionary<string, object?>> Sheets, List<Dictionary<string, object?>> Totals)
{
    /// <summary>
    /// Rebuilt on every access. The id comes from "id", falling back to "RecID" when "id" is absent
    /// or null; the indexer throws if "RecID" is missing too.
    /// </summary>
    internal LantekNewSheet[] SheetModels => Sheets.Select(r => new LantekNewSheet(
        Convert.ToInt32(r.GetValueOrDefault("id") ?? r["RecID"]), S(r, "JobRef"), S(r, "NstRef"), S(r, "Kalite"), N(r, "Kalınlık"), N(r, "SWeight"),
        N(r, "TOPKULSAC"), N(r, "TSure"), N(r, "Uzunluk"), N(r, "Genişlik"))).ToArray();

    /// <summary>
    /// Text and number reads go through the service's readers, so the conversion rules live there.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> r, string key) => LantekNewService.Text(r, key);
    internal static decimal N(IReadOnlyDictionary<string, object?> r, string key) => LantekNewService.Num(r, key);
}
