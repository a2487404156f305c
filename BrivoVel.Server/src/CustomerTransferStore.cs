/*
 * Adapts a customer transfer request to the generic movement transfer store. The definition is
 * fixed to MovementTransferDefinition.Customer, and request fields are copied one to one. The
 * connection and user values pass through unchanged, and the caller keeps ownership of the
 * connection.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerTransferStore(
    SqlConnection connection,
    string company,
    int companyId,
    int userId,
    string userName,
    int timeout)
{
    internal Task<object> Run(CustomerTransferRequest input, bool execute, CancellationToken ct)
        => new MovementTransferStore(
            connection,
            company,
            companyId,
            userId,
            userName,
            timeout,
            MovementTransferDefinition.Customer).Run(
                new MovementTransferRequest(
                    input.Source,
                    input.Target,
                    input.Version,
                    input.Scope,
                    input.Confirmed),
                execute,
                ct);
}
