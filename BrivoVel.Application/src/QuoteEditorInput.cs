/*
 * Holds one quote editor submission as an immutable positional record: header values, currency and
 * an array of lines, plus optional settings for numbering, copying, removed lines, foreign trade
 * and attachments.
 */
using System;

namespace BrivoVel.Application
{
    /// <summary>
    /// Instances compare by value and are changed with with-expressions. Only the first eighteen
    /// parameters are required. The rest default to zero, false, an empty string or "manual", while
    /// RemovedLineIds and Attachments default to null, so readers must check them for null.
    /// </summary>
    public sealed record QuoteEditorInput(
        Guid RequestId,
        string? Scope,
        string? Kind,
        int Id,
        string Version,
        string Number,
        DateTime Date,
        int CustomerId,
        string Department,
        int WarehouseId,
        int SalespersonId,
        string DocumentNumber,
        string SpecialCode,
        string AuthorizationCode,
        string Description,
        string PrivateDescription,
        InvoiceCurrency Currency,
        QuoteEditorLine[] Lines,
        int Status = 0,
        int ShippingBranchId = 0,
        decimal GeneralDiscount = 0,
        decimal Expense = 0,
        string NumberingMode = "manual",
        int NumberTemplateId = 0,
        bool CurrencyMismatchConfirmed = false,
        int CopyFromId = 0,
        string CopyVersion = "",
        int[]? RemovedLineIds = null,
        bool ForeignTrade = false,
        int ExportId = 0,
        int ImportId = 0,
        QuoteEditorAttachment[]? Attachments = null,
        bool PreserveStoredHeaderCurrency = false);
}
