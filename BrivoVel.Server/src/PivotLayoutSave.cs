/*
 * Saved layout entry tying an id, revision, scope and name to one layout.
 */
namespace BrivoVel.Server;

internal sealed record PivotLayoutSave(int Id, long Revision, string Scope, string Name, PivotLayout Layout);
