/*
 * Input for the cash-flow detail report: Queries and Fields drive the projection reads, and the
 * flags toggle sections.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

internal sealed record CashFlowDetailRequest(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<string> Queries,
    IReadOnlyList<string> Fields,
    bool Cards = true,
    bool Invoices = true,
    bool MidnightCutoff = false,
    object? Filter = null);
