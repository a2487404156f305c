/*
 * Immutable record bundling caller company, user, scope, department, access and hidden flags.
 */
namespace BrivoVel.Server;

internal sealed record CooperativeContext(string Company, int UserId, string UserName, string Scope, string Department, CustomerAccess Access, bool CanHidden, bool HiddenDefault);
