/*
 * Records that carry a caller's access context, whose Scope joins user id, company id, company
 * code and program code, plus change batches and scope-tagged commands.
 */
namespace BrivoVel.Server;
internal sealed record BalancePlanContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool CanHidden, bool Actual)
{ internal string Scope => $"{UserId}:{CompanyId}:{Company}:13-1-3"; }
internal sealed record BalancePlanBatch(string Scope, Application.BalancePlanChange[] Items);
internal sealed record BalancePlanCommand(string Scope, string Version, int Id = 0);
