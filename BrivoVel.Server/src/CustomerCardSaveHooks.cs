using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;

namespace BrivoVel.Server
{
    /// <summary>
    /// Customer card save hooks.
    ///
    /// Provides transaction seams that run before and after a customer card save,
    /// sharing the caller's connection and transaction. The After hook also
    /// receives the save result.
    /// </summary>
    internal sealed record CustomerCardSaveHooks(
        System.Func<SqlConnection, SqlTransaction?, CancellationToken, Task> Before,
        System.Func<SqlConnection, SqlTransaction?, CardSaveResult, CancellationToken, Task> After);
}
