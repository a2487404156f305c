/*
 * A posting origin is accepted only for the two program codes listed in Validate; any other code
 * is access denied.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record DocumentPostingOrigin(string Program, Func<SqlConnection, SqlTransaction, int, CancellationToken, Task> Demand)
{
    internal void Validate()
    {
        if (Program is not ("14-5-4" or "26-1-2"))
            throw new ErpAccessDeniedException();
    }
}
