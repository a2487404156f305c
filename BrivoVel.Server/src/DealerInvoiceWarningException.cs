/*
 * An exception that carries a string key and an integer status alongside its message.
 */
namespace BrivoVel.Server;
internal sealed class DealerInvoiceWarningException : Exception
{
    private string key;
    private int status;
    /// <summary>
    /// The message goes to the base Exception; key and status are set only here and read through
    /// getter-only properties.
    /// </summary>
    public DealerInvoiceWarningException(string key, string message, int status) : base(message)
    {
        this.key = key;
        this.status = status;
    }

    internal string Key 
    {
        get { return key; }
    }

    internal int Status
    {
        get { return status; }
    }
}
