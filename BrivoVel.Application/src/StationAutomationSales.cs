/*
 * Classifies automation sales and derives from each one the personnel label, whether a credit
 * entry is made and its description. Fleet text counts as a transfer whenever it contains TRANSFER
 * in any letter case.
 */
namespace BrivoVel.Application;

public enum StationAutomationSaleKind { Customer, Employee, Fleet, Tanker }

public sealed record StationAutomationSale(
    StationAutomationRow Row,
    int CustomerId,
    int MaterialId,
    int? PersonnelId,
    StationAutomationSaleKind Kind);

public static class StationAutomationRules
{
    public static bool Transfer(string fleet) => fleet.Trim().ToUpperInvariant().Contains("TRANSFER");

    public static string Fleet(string fleet) => Transfer(fleet) ? "TRANSFER" : fleet;

    public static string Personnel(StationAutomationSale sale) => sale.Kind switch
    {
        StationAutomationSaleKind.Customer => "Cari Satış",
        StationAutomationSaleKind.Fleet => "Filo Satış",
        StationAutomationSaleKind.Tanker => "Tanker Satış",
        StationAutomationSaleKind.Employee => sale.Row.Plate,
        _ => string.Empty,
    };

    /// <summary>
    /// Fleet and Tanker sales always create credit, Customer sales only when the fleet is not a
    /// transfer, and Employee sales never.
    /// </summary>
    public static bool CreatesCredit(StationAutomationSale sale) =>
        sale.Kind is StationAutomationSaleKind.Fleet or StationAutomationSaleKind.Tanker ||
        sale.Kind == StationAutomationSaleKind.Customer && !Transfer(sale.Row.Fleet);

    /// <summary>
    /// Customer and Employee sales fall through to the raw fleet text.
    /// </summary>
    public static string CreditDescription(StationAutomationSale sale) => sale.Kind switch
    {
        StationAutomationSaleKind.Fleet => Transfer(sale.Row.Fleet) ? "TRANSFER" : "Filo Satışı",
        StationAutomationSaleKind.Tanker => "Tanker Satışı",
        _ => sale.Row.Fleet,
    };
}

public sealed record MaterialConsumptionLine(
    int MaterialId,
    decimal Quantity,
    decimal Price,
    string Description);
