using System.Text.Json.Serialization;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record InvoiceSaveReceipt(
    int id,
    string number,
    InvoiceAmounts totals,
    bool rolledBack,
    bool accountingDeferred,
    string? accountingWarning,
    int? accountingVoucherId,
    bool electronicDraft)
{
    /// <summary>
    /// Server-side write authority for the saved invoice. The JSON response
    /// never includes it.
    /// </summary>
    [JsonIgnore]
    internal InvoiceWriteAuthority? WriteAuthority { get; init; }
    /// <summary>
    /// These init-only members are outside the positional constructor, so they are set with an
    /// initializer; any left unset stay null or false.
    /// </summary>
    public string? disputeMessage { get; init; }
    public bool accountingPrompt { get; init; }
    public string? accountingScope { get; init; }
    public string? kind { get; init; }
}
