/*
 * Holds one profitability query's settings as an immutable positional record; only Scope, From,
 * To, Method and Warehouses are required, and the rest fall back to defaults.
 */
namespace BrivoVel.Server;

/// <summary>
/// Record equality compares each parameter by value, but the array parameters compare by reference,
/// so equal-content arrays still make two filters unequal.
/// </summary>
internal sealed record ProfitabilityFilter(string Scope, DateTime From, DateTime To, int Method, string[] Warehouses, string[]? Categories = null, string[]? Subcategories = null, string[]? Groups = null, bool Independent = false, bool IncludePurchaseReturns = false, bool ExcludeReturnCosts = true, decimal Inflation = 0, int MaterialId = 0, int CustomerId = 0, int DocumentId = 0, string Mode = "detail", bool WholeYear = true, string ServiceFrom = "", string ServiceTo = "", string ServiceGroup = "");
