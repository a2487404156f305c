/*
 * Holds a sales map filter: a date range, a category and optional sectors.
 */
namespace BrivoVel.Application;

public sealed record MapSalesFilter(DateOnly From, DateOnly To, string Category = "", int[]? Sectors = null);
