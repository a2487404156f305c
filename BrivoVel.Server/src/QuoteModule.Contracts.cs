/*
 * Positional records carry a sales quote's caller context plus its header, line dictionaries and
 * version.
 */
using System.Collections.Generic;

namespace BrivoVel.Server;

internal sealed record QuoteContractContext(
    string Company, int CompanyId, int UserId, string UserName,
    CustomerAccess Access, Dictionary<string, object> CompanyOptions,
    Dictionary<string, object> UserOptions, bool Admin = false)
{
    /// <summary>
    /// Rebuilt on each read; user 7 at company 3 gives "7:3:sales-quote".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:sales-quote";
}

internal sealed record QuoteContractGraph(
    Dictionary<string, object> Header,
    List<Dictionary<string, object>> Lines,
    string Version);
