/*
 * Positional records carrying material file, status, related-item and price change data, compared
 * by value.
 */
namespace BrivoVel.Server;

/// <summary>
/// Only Kind is required, so new MaterialPendingFile(kind) means an upload to slot 1, not main,
/// with no content.
/// </summary>
internal sealed record MaterialPendingFile(string Kind, string Action = "upload", string? Name = null, string? Description = null,
                                           string? Group = null, string? Base64 = null, int Slot = 1, bool IsMain = false);
/// <summary>
/// Unlike the pending file, Action, Id, Version, Scope and RelatedVersion have no defaults.
/// </summary>
internal sealed record MaterialFileSave(string Action, int Id, string Version, string Scope, string RelatedVersion,
                                        string? Name = null, string? Description = null, string? Group = null,
                                        string? Base64 = null, int Slot = 1);
internal sealed record MaterialStatusChange(bool Active, string Version, string Scope);
internal sealed record MaterialRelatedSave(int Id, string Version, string Scope, string RelatedVersion,
                                           Dictionary<string, string>? Values, bool Delete = false);
/// <summary>
/// Same shape as MaterialRelatedSave: Values may be null and Delete defaults to false.
/// </summary>
internal sealed record MaterialPriceSave(int Id, string Version, string Scope, string RelatedVersion,
                                         Dictionary<string, string>? Values, bool Delete = false);
