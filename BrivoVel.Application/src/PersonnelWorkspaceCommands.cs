/*
 * Immutable records carry request data for personnel workspace actions; each names its target by
 * id, scope and version string, and saves may add field values and child-item changes.
 */
namespace BrivoVel.Application;

public sealed record PersonnelWorkspaceSave(int Id, string Scope, string Version, global::System.Collections.Generic.Dictionary<string, string> Values, global::BrivoVel.Application.PersonnelWorkspaceChildren? Children = null);

public sealed record PersonnelWorkspaceChildren(string Version, global::System.Collections.Generic.Dictionary<string, string>[] Items, int[] DeletedIds);

public sealed record PersonnelWorkspaceCommand(int Id, string Scope, string Version);

/// <summary>
/// Revoke defaults to false when omitted.
/// </summary>
public sealed record PersonnelLeaveApproval(int Id, string Scope, string Version, int ApproverId, bool Realized, string Description, bool Revoke = false);
