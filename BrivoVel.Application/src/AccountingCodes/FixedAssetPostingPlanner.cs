/*
 * Declares an immutable positional record for one fixed-asset posting and a snapshot class that
 * carries four lists of related rows.
 */
using System;
using System.Collections.Generic;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Application.AccountingCodes;

public sealed record FixedAssetPostingPlan(
    DateTime Date,
    int Year,
    int Asset,
    string Description,
    IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi> Lines);

/// <summary>
/// Each list starts empty and has only a getter, so it is never null; callers fill it with Add
/// rather than replacing it.
/// </summary>
public sealed class FixedAssetPostingSnapshot
{
    public List<DemirbasBelgeleri> DemirbasBelgeleri { get; } = [];
    public List<DemirbasBelgeDetaylari> DemirbasBelgeDetaylari { get; } = [];
    public List<Demirbaslar> Demirbaslar { get; } = [];
    public List<DemirbasAmortisman> DemirbasAmortisman { get; } = [];
}
