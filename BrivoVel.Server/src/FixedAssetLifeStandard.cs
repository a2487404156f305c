/*
 * Two immutable records holding code, name and life values.
 */
namespace BrivoVel.Server;

internal sealed record FixedAssetLifeStandard(
    string Kod,
    string Adı,
    decimal YilOmur);

/// <summary>
/// Life is nullable here, unlike YilOmur in FixedAssetLifeStandard, so a row may carry no value.
/// </summary>
internal sealed record FixedAssetLifeRow(
    int Id,
    string Code,
    string Name,
    decimal? Life,
    string Version);
