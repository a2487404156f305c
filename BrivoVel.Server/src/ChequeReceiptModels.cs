/*
 * Immutable records carry a cheque receipt request, the bank and display settings used to handle
 * it, and a settlement's amounts, rate and currency id.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ChequeReceiptCommand(int Id, string Scope, string Version);

internal sealed record ChequeReceiptContext(BankContext Bank, bool CanHidden, bool Detailed,
    bool RequireSalespersonIn, bool RequireSalespersonOut, string CompanyName, string DefaultDepartment,
    int TotalScale = 2, bool DefaultHidden = false, bool ActualVisibility = false,
    decimal? MonthlyValorRate = null, bool? NoteOnly = null, bool CanReadNotesGuide = true,
    bool AccountingPrompt = false)
{
    /// <summary>
    /// Joins user id, company id and company with colons, so user 5, company id 3 and company X
    /// give "5:3:X".
    /// </summary>
    internal string Scope => $"{Bank.UserId}:{Bank.CompanyId}:{Bank.Company}";
}

internal sealed record ChequeBankSettlement(decimal Amount, decimal ForeignAmount, decimal Rate, int CurrencyId);
