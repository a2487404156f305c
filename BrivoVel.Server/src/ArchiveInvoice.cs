namespace BrivoVel.Server;

/// <summary>
/// One incoming e-Archive invoice as the e-Archive API lists it (read with web JSON defaults);
/// SaveArchive stores it in dbo.EarsivGelen.
/// </summary>
internal sealed record ArchiveInvoice
{
    public string? InvoiceNumber { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierTaxNumber { get; init; }
    public DateTime? InvoiceDate { get; init; }
    public decimal? TotalAmountExcludingTax { get; init; }
    public decimal? TaxTotal { get; init; }
    public decimal? PayableAmount { get; init; }
    public string? Currency { get; init; }
    public string? InstallationNumber { get; init; }
    public string? SendingMethod { get; init; }
    public string? CancellationObjectionStatus { get; init; }
    public DateTime? CancellationObjectionDate { get; init; }
    public DateTimeOffset ImportedAt { get; init; }
    public string? AccountUserName { get; init; }
    public string? Ettn { get; init; }
    public string? Uuid { get; init; }
}
