/*
 * Immutable record holding a scoped, versioned count and deferred months.
 */
namespace BrivoVel.Server;

internal sealed record CompanyCardReschedule(
    int Id,
    string Scope,
    string Version,
    int Count,
    int DeferredMonths);
