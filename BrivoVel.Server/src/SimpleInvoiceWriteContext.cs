/*
 * Bundles a company with the acting user's id, login, name and department as one immutable value.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record SimpleInvoiceWriteContext(
    string Company,
    int UserId,
    string LoginName,
    string UserName,
    string Department);
