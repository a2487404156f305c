using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// The connection and, when there is one, the transaction that supporting-data reads join.
/// </summary>
internal sealed record FormInsightDatabase(SqlConnection Connection, SqlTransaction? Transaction);
