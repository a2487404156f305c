namespace BrivoVel.Server
{
    /// <summary>Single-document grid edit.</summary>
    internal sealed record ChequeExchangeEdit(
        int DocumentId,
        decimal Debit,
        decimal Credit,
        string Description,
        string AccountingCode = "");

    /// <summary>Composite save spec: grid edits plus the dialog values.</summary>
    internal sealed record ChequeExchangeSave(
        ChequeExchangeFilter Filter,
        string Scope,
        string Version,
        string Department,
        string Description,
        ChequeExchangeEdit[] Lines,
        bool Confirmed = false);
}
