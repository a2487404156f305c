
namespace BrivoVel.Application
{
    /// <summary>
    /// One invoice row read off a list the accounting system gives out as a file.
    /// </summary>
    public sealed record FileInvoiceRow(
        int Row, string Group, string Number, string DocumentNumber,
        System.DateTime Date, System.DateTime DueDate,
        string CustomerCode, string CustomerName, string SalespersonCode, string WarehouseCode,
        string MaterialCode, string MaterialName, string Unit,
        decimal Quantity, decimal Price, decimal Vat,
        decimal[] Discounts);
}
