/*
 * Carries the company, acting user, scope key and customer access for pump store operations.
 */
namespace BrivoVel.Server;
using Microsoft.Data.SqlClient;
internal sealed record StationPumpContext(string Company, int UserId, string UserName, string Scope, CustomerAccess Access);
