/*
 * Immutable records for mapping requests keyed by id, scope and version.
 */
namespace BrivoVel.Server;

internal sealed record BankMappingLabel(int Id, string Etiket);

internal sealed record BankMappingCommand(int Id, string Scope, string Version);

/// <summary>
/// IslemTuru and BA may be null; record equality compares Labels by reference.
/// </summary>
internal sealed record BankMappingSave(
    int Id,
    string Scope,
    string Version,
    int? IslemTuru,
    int? BA,
    string Aciklama,
    BankMappingLabel[] Labels);
