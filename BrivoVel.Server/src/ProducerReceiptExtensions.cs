/*
 * Bundles bank context, currency, scale, defaults and flags for producer receipts, plus a command
 * with version, mode and confirmation flags.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record ProducerReceiptContext(BankContext Bank, int CurrencyId, int TotalScale, bool Electronic, string DefaultDepartment, string DefaultWarehouse, Dictionary<string, object> Company, bool CanEditPosted = false, bool CanHidden = false, int DocumentType = 2, bool HidePrices = false)
{
    /// <summary>
    /// Types 5 and 10 count as professional; the default type 2 does not.
    /// </summary>
    internal bool Professional => DocumentType is 5 or 10;
    /// <summary>
    /// Type 10 is both sales and professional.
    /// </summary>
    internal bool Sales => DocumentType is 10;
    internal string Scope => $"{Bank.UserId}:{Bank.CompanyId}:{Bank.Company}";
}

internal sealed record ReceiptMerchantCommand(string Version, string Mode, bool SentConfirmed = false, bool ArchiveConfirmed = false, bool ControlConfirmed = false);
