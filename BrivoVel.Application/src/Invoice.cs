namespace BrivoVel.Application;

/// <summary>Belgeler.Turu codes of the invoices a dispatch is calculated as: 1 alım faturası, 8 toptan satış faturası.</summary>
public enum Invoice
{
    PurchaseInvoice = 1,
    SalesInvoice = 8
}
