/*
 * Holds a read-only list of cash document saves as one batch value.
 */
namespace BrivoVel.Server;

internal sealed record CashBatchSave(
    IReadOnlyList<CashDocumentSave> Items);
