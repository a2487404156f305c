/*
 * File records keyed by scope and version; Confirmed defaults to false.
 */
namespace BrivoVel.Server;

internal sealed record RsFileInput(string Scope, string Version, string Name, string Content, string Description = "");

internal sealed record RsFileDelete(string Scope, string Version, bool Confirmed = false);
