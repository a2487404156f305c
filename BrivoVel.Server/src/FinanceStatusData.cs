/*
 * Bundles a date, a filter, int-keyed rates, named row tables and named decimal totals.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Each table is a list of rows, and each row maps string keys to values.
/// </summary>
sealed record FinanceStatusData(DateTime Today, FinanceStatusFilter Filter, Dictionary<int,decimal> Rates, Dictionary<string,List<Dictionary<string,object>>> Tables, Dictionary<string,decimal> Totals);
