/*
 * Holds invoice listing criteria: a required date range, optional code bounds and list filters,
 * plus visibility and program defaults.
 */
namespace BrivoVel.Application;

public sealed record InvoiceListingFilter(
    DateOnly From,
    DateOnly To,
    string CodeFrom = "",
    string CodeTo = "",
    string[]? Groups = null,
    int[]? Usages = null,
    int[]? Sectors = null,
    int[]? Salespeople = null,
    string[]? Departments = null,
    string Visibility = "all",
    string Program = "3-3-4",
    int[]? Types = null);
