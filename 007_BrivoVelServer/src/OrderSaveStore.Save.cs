using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore
{
    // PLACEHOLDER on the integration branch only: the lead replaces it with the order write before it lands.
    public Task<OrderSaveReceipt> Save(OrderSaveInput input, CancellationToken ct, Func<Task> reauthorize, SqlTransaction? sharedTransaction = null, Func<SqlTransaction, int, Task>? linkedSave = null) => throw new NotImplementedException();
}
