using System;

namespace BrivoVel.Application;

/// <summary>
/// One posting line.
/// </summary>
public sealed record LedgerLine(
    int Id,
    int VoucherId,
    DateTime Date,
    int? JournalNumber,
    string VoucherNumber,
    int? Status,
    string EnteredBy,
    string LineComment,
    string EntryComment,
    decimal? Debit,
    decimal? Credit,
    decimal? Total,
    int? DocumentType,
    string DocumentTypeText,
    string DocumentNumber,
    string PaymentMethod,
    string AccountCode,
    string MainAccount,
    string AccountName,
    string MainAccountName
);
