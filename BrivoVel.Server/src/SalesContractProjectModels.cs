
/*
 * Two immutable positional records carry input data; optional members default to origin "list",
 * parent 0, and no lease.
 */
namespace BrivoVel.Server;

internal sealed record SalesContractPostSave(int Id, string Scope, string Kind, int Voucher, int Customer = 0, SpecialAccountClosingCommand? Closing = null, FinancePostingSave? Posting = null, string Origin = "list", int Parent = 0, string? Lease = null);

/// <summary>
/// Unlike the other record, this one requires a bank voucher and carries two version strings.
/// </summary>
internal sealed record SalesContractBankPayment(int Id, string Version, string Scope, int Child, string ChildVersion, BankVoucherSave Voucher, bool Advance = false, string Origin = "list", int Parent = 0, string? Lease = null);
