/*
 * Bundles a bank context with card option flags, and derives from that context a colon-joined
 * scope key and checks on code and department access.
 */
using System;
using System.Linq;

namespace BrivoVel.Server
{
	internal sealed record CompanyCardContext(BankContext Bank, bool CanHidden, bool HiddenDefault, bool TriState, bool ProjectRequired, bool CanApprove, bool CanFinalize, bool AccountingHidden = false, bool AccountingRound = false, bool SkipClosedCardPosting = false, bool SalesReturnsInPurchases = false, bool PurchaseReturnsInSales = false, bool PromptAccounting = false, bool PromptClosing = false, int? AccountingRoundMethod = default, string AccountingRoundDebitCode = default)
	{
		/// <summary>
		/// Joins user, company and company id with colons, so UserId 7, Company X and CompanyId 3
		/// give "7:X:3".
		/// </summary>
		internal string Scope { get => $"{Bank.UserId}:{Bank.Company}:{Bank.CompanyId}"; }

		/// <summary>
		/// A blank code always passes; any other code needs unrestricted access or a place in the
		/// allowed codes.
		/// </summary>
		internal bool Code(object? code) => Bank.Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(code)) || Bank.Access.Codes.Contains(Convert.ToString(code));

		/// <summary>
		/// Unlike Code, a blank department gets no pass of its own and needs unrestricted access or
		/// a listing.
		/// </summary>
		internal bool Department(object? code) => Bank.Access.Unrestricted || Bank.Access.Departments.Contains(Convert.ToString(code));
	}
}
