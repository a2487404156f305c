namespace BrivoVel.Application;


/// <summary>   Common rules for Invoices. </summary>
public static class InvoiceDocumentTypes
{
    /// <summary>   Indicates if the document type is editable. </summary>
    /// <param name="type"> Document's type. </param>
    public static bool Editable(int type) => type is 1 or 3 or 4 or 6 or 7 or 8 or 9;

    /// <summary>   Indicates if the document type is sales. </summary>
    /// <param name="type"> Document's type. </param>
    public static bool Sales(int type) => type is >= 6 and <= 9;

    /// <summary>   Indicates if the document type is a stock sale. </summary>
    /// <param name="type"> Document's type. </param>
    public static bool StockSale(int type) => type is >= 6 and <= 8;

    /// <summary>   Indicates if the document type is a point of sale. </summary>
    /// <param name="type"> Document's type. </param>
    public static bool PosSale(int type) => type is >= 7 and <= 9;
}
