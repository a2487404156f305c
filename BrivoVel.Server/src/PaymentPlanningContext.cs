/*
 * Holds the company, user, access and department details for payment planning, and derives a scope
 * value from some of them.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PaymentPlanningContext(
    string Company,
    int UserId,
    string UserName,
    CustomerAccess Access,
    int CompanyId,
    string Department)
{
    /// <summary>
    /// Recomputed on each read from Company, CompanyId and UserId only, so UserName, Access and
    /// Department never change the scope.
    /// </summary>
    internal string Scope => CardRecordValues.Version(new Dictionary<string, object?>
    {
        ["company"] = Company,
        ["companyId"] = CompanyId,
        ["user"] = UserId
    });
}
