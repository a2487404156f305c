/*
 * Two sealed records with value equality: one holds a scope, the other a scope plus version.
 */
namespace BrivoVel.Server
{
    internal sealed record AccountPlanStandard(string Scope);

    internal sealed record AccountPlanTypes(string Scope, string Version);

}
