
/*
 * Groups five values into one record compared by value, not by reference.
 */
namespace BrivoVel.Server
{
    /// <summary>
    /// Callers may omit the last two, leaving UpdateDate false and WarningId 0.
    /// </summary>
    internal sealed record MobileApprovalInput(int Id, string Scope, string Version, bool UpdateDate = false, int WarningId = 0);
}
