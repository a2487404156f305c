/*
 * Immutable record holding a scope, type, department and optional id.
 */
namespace BrivoVel.Server {
    /// <summary>
    /// Id is zero when the caller omits it.
    /// </summary>
    internal sealed record PersonnelVoucherNumber(string Scope,int Type, string Department, int Id=0);
}
