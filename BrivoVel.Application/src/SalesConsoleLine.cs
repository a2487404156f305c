/*
 * Immutable positional record holding one sales line's amounts, optional customer, material and
 * salesperson keys with their names, and flags; instances compare by value.
 */
namespace BrivoVel.Application;

/// <summary>
/// The three trailing code parameters may be omitted and then default to an empty string, not null.
/// </summary>
public sealed record SalesConsoleLine
(
    int Type,
    int Direction,
    bool Consignment,
    int ConsignmentShipment,
    decimal Net,
    decimal Gross,
    decimal Vat,
    int? Customer,
    int? Material,
    int? Salesperson,
    string? Category,
    string? Region,
    int Sector,
    string? MaterialName,
    string? CustomerName,
    string? SalespersonName,
    string? CategoryName,
    string? RegionName,
    bool Hidden,
    bool HasMaterial,
    bool HasCustomer,
    decimal ReportingNet,
    string? MaterialCode = "",
    string? CustomerCode = "",
    string? SalespersonCode = ""
);
