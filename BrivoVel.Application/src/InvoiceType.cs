namespace BrivoVel.Application;

/// <summary>Belgeler.Turu codes compared with InvoiceEditInput.Type: 8 is the wholesale sales invoice.</summary>
public static class InvoiceType
{
    public const int Invoice = 8;
}
