/*
 * Immutable records hold the bank invoice permission flags, where Cancel defaults to false, and
 * the operation's result ids and total.
 */
namespace BrivoVel.Server;

sealed record BankInvoicePolicy(bool Add, bool Edit, bool Delete, bool CostCenterRequired, bool Cancel = false);
sealed record BankInvoiceResult(int VoucherId, int InvoiceId, int MovementId, decimal Total);
