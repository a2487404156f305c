/*
 * Bundles a bank context with voucher option flags, and checks code and department values against
 * the bank's access lists.
 */
using System;
using System.Linq;

namespace BrivoVel.Server;

internal sealed record BankVoucherContext(
    BankContext Bank,
    bool Admin,
    bool ChangeApproved,
    bool CanHidden,
    bool HiddenDefault,
    bool TriState,
    bool ProjectRequired,
    bool SalespersonRequired,
    bool PurchaseSalespersonRequired,
    bool SpecialDate,
    bool AutomaticDescription,
    bool ClosingPrompt,
    bool AccountingPrompt,
    bool PosPermission = true,
    bool LimitNumber = false)
{
    /// <summary>
    /// Joins user id, company and company id with colons, so user 5, company A and id 9 give 5:A:9.
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.Company}:{Bank.CompanyId}";

    /// <summary>
    /// Null or empty values pass here but not in Department, because Convert.ToString turns null
    /// into an empty string.
    /// </summary>
    internal bool Code(object value) => Bank.Access.Unrestricted ||
                                        string.IsNullOrEmpty(Convert.ToString(value)) ||
                                        Bank.Access.Codes.Contains(Convert.ToString(value));

    internal bool Department(object value) => Bank.Access.Unrestricted ||
                                              Bank.Access.Departments.Contains(Convert.ToString(value));
}
