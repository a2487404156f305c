/*
 * Holds paging, sorting, search, filter and date-range options for a lot list, with defaults of
 * page 1 and 50 rows.
 */
namespace BrivoVel.Application;

public sealed record LotListRequest(
    int Page = 1, int PageSize = 50,
    string? Search = null, string? Sort = null, bool Descending = false,
    string? Filters = null, bool Unprinted = false, bool HideBalance = false,
    int MaterialId = 0, int LotId = 0,
    DateTime? From = null, DateTime? To = null, string? MaterialCodes = null);
