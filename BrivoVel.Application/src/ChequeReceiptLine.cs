/*
 * Immutable positional record for one cheque entry: identifiers, due date, amounts, bank and
 * debtor details, plus trailing optional values defaulting to zero, false, null or empty.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// Record equality compares Splits by array reference, not by contents.
/// </summary>
public sealed record ChequeReceiptLine(
    int CardId,
    string Number,
    string SerialNumber,
    DateTime DueDate,
    decimal Amount,
    int CurrencyId,
    decimal ForeignAmount,
    decimal Rate,
    string Bank,
    int BankId,
    string BankBranchCode,
    string BankBranchName,
    string BankAccount,
    string Iban,
    string Debtor,
    string TaxNumber,
    string PaymentPlace,
    string SpecialCode,
    string Description,
    int ProjectId = 0,
    bool Endorsed = false,
    ChequeReceiptSplit[]? Splits = null,
    string CardVersion = "",
    string Guarantor1 = "",
    string Guarantor2 = ""
);
