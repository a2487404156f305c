/*
 * Positional record of listing options, defaulting to page 1, 50 per page, id descending, status
 * "all".
 */
namespace BrivoVel.Server;

internal sealed record class ElectronicDispatchRequest(
    int Page = 1,
    int PageSize = 50,
    string Sort = "id",
    bool Descending = true,
    string? Search = null,
    string? Filters = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string Status = "all",
    bool IncludeSent = false
);
