using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

/// <summary>
/// Atomic follow-up for the standard invoice save. Its transaction has already
/// been rolled back to a savepoint when the journal fails; the form then offers
/// the explicit account gate without compromising the saved invoice.
/// </summary>
sealed partial class DocumentAccountingCodeService
{
    /// <summary>
    /// The savepoint limits a failed journal to its own writes. A missing account or an unbalanced
    /// voucher rolls back to it, logs the warning in the same transaction, and returns the message
    /// with no voucher id. Other exceptions propagate to the caller's transaction.
    /// </summary>
    internal async Task<InvoiceSavePosting> PostInvoiceOnSave(SqlConnection c, SqlTransaction t, BankContext context,
        int id, Dictionary<string, object?> companyValues, CancellationToken ct)
    {
        await t.SaveAsync("InvoiceInstantPosting", ct);
        try { return new(await PostInvoice(c, t, context, id, companyValues, ct), null); }
        catch (ArgumentException ex) when (ex is InvoicePostingAccountMissingException or InvoicePostingBalanceException)
        {
            await t.RollbackAsync("InvoiceInstantPosting", ct);
            string mistake = ex is InvoicePostingAccountMissingException
                ? "muhasebe kodu eksik olduğu için" : "muhasebe fişinin borç ve alacak toplamları eşit olmadığı için";
            await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, context.Company, context.UserId,
                context.UserName, 3, 1, id, "Fatura kaydedildi; " + mistake + " muhasebeleştirilemedi · " + ex.Message, false, ct);
            return new(null, ex.Message);
        }
    }

    internal sealed record InvoiceSavePosting(int? VoucherId, string? Warning);
}
