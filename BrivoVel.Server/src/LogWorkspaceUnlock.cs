/*
 * Two immutable records carrying an unlock password and workspace details.
 */
namespace BrivoVel.Server;

internal sealed record LogWorkspaceUnlock(string Password);

/// <summary>
/// Token and Scope may be omitted; records compare by value.
/// </summary>
internal sealed record LogWorkspaceDetail(int Id, string Token = "", string Scope = "");
