/*
 * Report request filters; omitted currency fields default to reporting currency in USD, without
 * scope.
 */
namespace BrivoVel.Server;

internal sealed record DynamicSalesFilter(bool Apply, DateTime? From, DateTime? To, string? Search,
    string[]? Customers, string[]? Categories, int[]? Sectors, int[]? Uses,
    bool ReportingCurrency = true, string Currency = "USD", string? Scope = null);
