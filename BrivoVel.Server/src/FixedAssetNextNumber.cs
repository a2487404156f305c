/*
 * Immutable record of id, program, scope, version and customer; Hidden is nullable, so it may be
 * unset.
 */
namespace BrivoVel.Server;

internal sealed record FixedAssetNextNumber(
    int Id,
    string Program,
    string Scope,
    string Version,
    int Customer,
    bool? Hidden);
