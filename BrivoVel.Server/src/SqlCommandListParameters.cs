using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class SqlCommandListParameters
{
    /// <summary>Adds one parameter per value (@name0, @name1 …) and gives their names for an IN( ) list; empty when there are none.</summary>
    internal static string In(this SqlCommand command, IEnumerable<string> values, string name) =>
        string.Join(",", values.Select((value, i) => { var parameter = "@" + name + i; command.Parameters.AddWithValue(parameter, value); return parameter; }));
}
