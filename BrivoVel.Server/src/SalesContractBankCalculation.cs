/*
 * Groups a bank voucher calculation with its contract scope and link data.
 */
namespace BrivoVel.Server;

internal sealed record SalesContractBankCalculation(int Id, string Scope, BankVoucherCalculation Calculation, string Origin = "list", int Parent = 0, string? Lease = null);
