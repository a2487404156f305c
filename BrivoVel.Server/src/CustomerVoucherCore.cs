/*
 * Declares the data shapes for customer vouchers: a per-line calculation, a per-type summary of
 * amount arrays, paging and filter options for queries, and a save payload that lists accounting
 * codes per movement.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;

namespace BrivoVel.Server;

/// <summary>
/// Lets System.Text.Json read numbers sent as JSON strings, such as "1.5", into the numeric
/// parameters.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerVoucherCalculation(int Type, int Currency, decimal Rate, decimal Amount, decimal Debit, decimal Credit, decimal ForeignAmount, int Status = 0, bool FromForeign = false);
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerVoucherSummary(int Type, decimal[] Amounts, decimal[] Debits, decimal[] Credits);
/// <summary>
/// With no values given, a query asks for the first page of 50 rows, sorted ascending by "ID", with
/// no search or filters.
/// </summary>
internal sealed record CustomerVoucherQuery(int Page = 1, int PageSize = 50, string Sort = "ID", bool Descending = false, string? Search = null, string? Filters = null, int Status = 0, int Period = 0);
internal sealed class CustomerVoucherSourceRules(IWebHostEnvironment environment)
{
    internal void Verify() { }
}
internal sealed record CustomerVoucherAccountingCode(int MovementId, int AccountId, int CustomerAccountId);
internal sealed record CustomerVoucherAccountingSave(int Id, string Scope, string Version, List<CustomerVoucherAccountingCode> Lines);
