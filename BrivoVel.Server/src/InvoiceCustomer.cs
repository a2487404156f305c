namespace BrivoVel.Server;

/// <summary>
/// The customer a quote's lines are built for. QuoteEditorStore.Lines takes it but reads none of
/// its members.
/// </summary>
internal sealed record InvoiceCustomer;
