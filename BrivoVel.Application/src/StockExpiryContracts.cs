/*
 * Records for a stock expiry query: a filter with defaults such as a 30-day approach window, and
 * material identity fields.
 */
namespace BrivoVel.Application;

public sealed record StockExpiryFilter(
    DateOnly Date, string Warehouse = "", string[]? Categories = null,
    string MaterialCode = "", string MaterialStatus = "active", string Status = "due", int ApproachDays = 30);

public sealed record StockExpiryMaterial(
    int Id, string Code, string Name, string Unit, string Category, string CategoryName);
