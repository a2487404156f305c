/*
 * Holds invoice list query options; defaults ask for page 1, 50 rows, ascending by Tarih, with
 * "all" status and visibility.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed record InvoiceRequest(int Page = 1, int PageSize = 50, string Sort = "Tarih", bool Descending = false, string? Search = null, string? Filters = null, DateOnly? From = null, DateOnly? To = null, string Status = "all", int Type = 0, string Visibility = "all");
