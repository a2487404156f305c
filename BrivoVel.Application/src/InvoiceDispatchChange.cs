namespace BrivoVel.Application;

/// <summary>   Describes a change in the dispatching status of an invoice </summary>
/// <param name="Action">           Action type. </param>
/// <param name="Id">               Document identifier. </param>
/// <param name="Version">          Document version. </param>
/// <param name="Confirmed">        Confirmation indicator. </param>
/// <param name="Date">             Movement date. </param>
/// <param name="Number">           Movement number. </param>
/// <param name="DocumentNumber">   Movement document number. </param>
/// <param name="Description">      Movement description. </param>
public sealed record class InvoiceDispatchChange(string Action, int Id = 0, string Version = "", bool Confirmed = false, DateTime? Date = null, string Number = "", string DocumentNumber = "", string Description = "")
{
    /// <summary>
    /// A stored invoice line is covered when it is linked to this change's dispatch.
    /// </summary>
    public bool Covers(IReadOnlyDictionary<string, object?> line) =>
        Convert.ToInt32(line.GetValueOrDefault("IrsaliyeId") ?? 0, System.Globalization.CultureInfo.InvariantCulture) == Id;
}
