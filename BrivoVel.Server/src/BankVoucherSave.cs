/*
 * Two positional records carry bank voucher data: a full header with its line list for saving, and
 * a smaller id, scope and version triple.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server;

internal sealed record BankVoucherSave(
	int Id,
	int Type,
	string Version,
	string Scope,
	string Department,
	string Number,
	string NumberMode,
	int NumberTemplateId,
	DateTime Date,
	int Status,
	bool? Hidden,
	int SalespersonId,
	string Description,
	string PrivateDescription,
	string DocumentNumber,
	List<BankVoucherLine> Lines);

internal sealed record BankVoucherCommand(
	int Id,
	string Scope,
	string Version);
