/*
 * Positional records for paste source and versions, and for the work-order company and user
 * context.
 */
namespace BrivoVel.Server;

internal sealed record TreeOperationsPaste(string? Scope, string? Version, int SourceId, string? SourceVersion);
internal sealed record ProductTreeWorkContext(string Company, int UserId, string UserName, string Login, string Department);
