/*
 * Holds the order ids, target and optional flags for one batch preview.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

internal sealed record OrderBatchPreviewInput(int[] Ids, string Target, string Scope = "", OrderBatchNumberingOptions Numbering = null, bool Hidden = false, bool SkipInactive = false);
