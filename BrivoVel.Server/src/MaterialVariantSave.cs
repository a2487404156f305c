/*
 * Immutable positional record holding action, version, scope and related-version strings.
 */
using System.Text.Json.Serialization;
namespace BrivoVel.Server;
/// <summary>
/// Omitted Details defaults to null and omitted Id to zero.
/// </summary>
internal sealed record MaterialVariantSave(string Action, string Version, string Scope, string RelatedVersion, int[]? Details = null, int Id = 0);
