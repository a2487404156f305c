/*
 * Two immutable records carry an Id, Version and Scope, one with a cash voucher, one with an
 * integer Cash defaulting to zero.
 */
namespace BrivoVel.Server;

internal sealed record SalesContractCashAdvance(int Id, string Version, string Scope, CashDocumentSave Voucher,
    string Origin = "list", int Parent = 0, string? Lease = null);

internal sealed record SalesContractCashAdvancePrepare(
    int Id, string Version, string Scope,
    int Cash = 0, string Origin = "list", int Parent = 0,
    string? Lease = null);
