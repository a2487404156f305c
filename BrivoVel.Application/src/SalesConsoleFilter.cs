/*
 * Immutable date range and options; defaults select all sale types in USD.
 */
namespace BrivoVel.Application;

public sealed record SalesConsoleFilter(
    DateOnly From,
    DateOnly To,
    string SaleType = "all",
    bool ReportingCurrency = false,
    string Currency = "USD",
    bool ExcludeConsignmentShipments = false);
