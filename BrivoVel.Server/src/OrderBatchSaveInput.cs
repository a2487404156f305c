/*
 * Immutable batch-save request; only Items is required, the flags default to false, Scope to empty
 * and Numbering to null.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record OrderBatchSaveInput(
    OrderConversionInput[] Items,
    bool Confirmed = false,
    string Scope = "",
    OrderBatchNumberingOptions Numbering = null,
    bool Hidden = false,
    bool SkipInactive = false);
