/*
 * Records for a paged, filtered cash grid query, one page of result rows with a total count and
 * decimal summary amounts, and the fields of a cash opening entry to save.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

#pragma warning disable CA1062

namespace BrivoVel.Server;

internal sealed record CashGridRequest(
    int Page = 1, int PageSize = 50, string? Sort = null,
    bool Descending = false, string? Filters = null, string? Search = null,
    string Status = "all")
{
    internal void Validate()
    {
        // Bounds are inclusive: Page 1 to 1000000 and PageSize 1 to 500. A null Search counts as
        // length 0. Status must exactly match one of three lowercase values.
        if (Page is < 1 or > 1000000 ||
            PageSize is < 1 or > 500 ||
            (Search?.Length ?? 0) > 100 ||
            Status is not ("all" or "active" or "passive"))
        {
            throw new ArgumentException("Liste filtreleri veya sayfa boyutu geçersiz.");
        }
    }
}

/// <summary>
/// Summary amounts default to zero when omitted.
/// </summary>
internal sealed record CashReadPage(List<Dictionary<string, object?>> Items, int Total, decimal Opening = 0, decimal OpeningTry = 0, decimal Debit = 0, decimal Credit = 0, decimal Closing = 0, decimal ClosingTry = 0);

internal sealed record CashOpeningSave(
    int CashId, string? CashVersion, string? Scope, string Number, DateTime Date,
    string? Department, decimal Debit, decimal Credit, decimal Rate,
    string? Description, string? DocumentNumber);


#pragma warning restore CA1062
