/*
 * Records carrying voucher debit, credit and amounts, rows read for rounding, and per-row rounding
 * changes.
 */
namespace BrivoVel.Application;

public sealed record CustomerVoucherAmounts(decimal Debit, decimal Credit, decimal Amount, decimal ForeignAmount, int Direction);
public sealed record CustomerVoucherRoundingRow(int Id, string Code, decimal Debit, decimal Credit);
public sealed record CustomerVoucherRoundingChange(int Id, bool Debit, decimal Value);
