/*
 * Carries the company, user, department and customer access resolved for one price-record request.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PriceRecordContext(string Company, int CompanyId, int UserId, string UserName, string Department, CustomerAccess Access)
{
    /// <summary>
    /// Scope passes company, company id, user id, department and type to CardRecordValues.Version;
    /// UserName and Access are not included.
    /// </summary>
    internal string Scope(int type) => CardRecordValues.Version(new Dictionary<string, object?>
    {
        ["company"] = Company,
        ["companyId"] = CompanyId,
        ["user"] = UserId,
        ["department"] = Department,
        ["type"] = type
    });
}
