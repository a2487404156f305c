/*
 * Carries the parameters of a movement listing query: customer, paging, sort column and direction,
 * search text, filter text, date range, visibility and an all-customers switch.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using System.Linq.Expressions;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record MovementRequest(
    int CustomerId,
    int Page = 1,
    int PageSize = 50,
    string Sort = "Tarih",
    bool Descending = false,
    string? Search = null,
    string? Filters = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string Visibility = "all",
    bool AllCustomers = false);
