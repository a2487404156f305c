/*
 * Holds one user's company, permissions and flags for cash writes, and answers whether a given
 * account code or department may be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server;

internal sealed record CashWriteContext(
    string Company, int CompanyId, int UserId, string UserName,
    bool Admin, bool ChangeApproved, bool LockCash,
    IReadOnlyList<string> Codes, IReadOnlyList<string> Departments,
    bool ProjectRequired, bool SalespersonRequired, bool PurchaseSalespersonRequired,
    IReadOnlyList<short>? HiddenCustomerTypes = null,
    bool AccountingPrompt = false, bool LimitNumber = false,
    bool CanHidden = false, bool HiddenDefault = false,
    bool TriState = false,
    IReadOnlyList<string>? CompanyDepartments = null,
    bool ClosingPrompt = false, decimal CashLimit = 0)
{
    /// <summary>
    /// Joins user, company name and company id with colons, so user 5 in company "A" with id 3
    /// gives "5:A:3".
    /// </summary>
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";
    internal bool CanCode(object? value) => CashAccountScope.Allows(Admin, Codes, value);
    /// <summary>
    /// Admins pass any department; others need the value's string form, null as empty, to exactly
    /// match an entry in Departments.
    /// </summary>
    internal bool CanDepartment(object? value) => Admin || Departments.Contains(Convert.ToString(value) ?? "");
}
