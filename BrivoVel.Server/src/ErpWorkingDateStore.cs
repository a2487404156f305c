/*
 * Two same-shaped records carry a scoped working date and its enabled flag.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace BrivoVel.Server;

internal sealed record ErpWorkingDateSnapshot(string Scope, bool Enabled, DateTime Date);
internal sealed record ErpWorkingDateSave(string Scope, bool Enabled, DateTime Date);
