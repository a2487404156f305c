namespace BrivoVel.Application;

/// <summary>Rows of the customer control report, one per customer of the company.</summary>
public sealed class AccountingInventoryReportPayload
{
    public List<AccountingLineDto> Rows { get; set; } = new();
}
