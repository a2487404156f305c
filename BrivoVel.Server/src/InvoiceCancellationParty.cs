namespace BrivoVel.Server;

/// <summary>
/// The bank ("bank") or personnel ("personnel") account an invoice is posted to, the rows that
/// posting wrote (InvoiceCancellationPartyStore.Load) and the account row itself.
/// </summary>
internal sealed record InvoiceCancellationParty(string Kind, int AccountId, List<InvoiceSettlementRow> Rows, List<Dictionary<string, object?>> Accounts, bool ProjectSupported);
