/*
 * Declares immutable positional records for linked Pos and Eft receipts, the result returned for a
 * receipt, and a delete request, all holding data only with value-based equality.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;

namespace BrivoVel.Server
{
	internal sealed record LinkedPosReceipt(
		string Department,
		int CustomerId,
		int PosId,
		DateTime Date,
		string Number,
		string DocumentNumber,
		decimal Amount,
		decimal ForeignAmount,
		int CurrencyId,
		decimal Rate,
		string Description,
		bool Hidden,
		DateTime DueDate);

	/// <summary>
	/// Unlike LinkedPosReceipt, Hidden is nullable and there is no DueDate; an omitted ProjectId
	/// becomes 0.
	/// </summary>
	internal sealed record LinkedEftReceipt(
		string Department,
		int CustomerId,
		int BankId,
		DateTime Date,
		string Number,
		string DocumentNumber,
		decimal Amount,
		decimal ForeignAmount,
		int CurrencyId,
		decimal Rate,
		decimal Commission,
		string Description,
		bool? Hidden,
		int ProjectId = 0);

	/// <summary>
	/// MovementId is null when a caller omits it.
	/// </summary>
	internal sealed record LinkedReceiptResult(
		int Id, 
		string Number, 
		int? MovementId = null);

	internal sealed record LinkedReceiptDelete(
		int Id,
		int AccountId,
		string Scope,
		string Version);
}
