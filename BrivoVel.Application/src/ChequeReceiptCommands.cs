/*
 * Declares immutable records for a cheque receipt: the header fields with its lines and optional
 * attachments, an attachment, and a posting with amount, foreign amount, rate and due date.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

/// <summary>
/// Callers may omit the trailing parameters; Attachments is then null rather than an empty array.
/// </summary>
public sealed record ChequeReceiptInput(
    int Id,
    string Scope,
    string Version,
    int Type,
    string Number,
    string NumberMode,
    int NumberTemplateId,
    DateTime Date,
    string Department,
    int CustomerId,
    int SalespersonId,
    int Status,
    bool? Hidden,
    bool Collateral,
    string DocumentNumber,
    string Description,
    string PrivateDescription,
    ChequeReceiptLine[] Lines,
    int Operation = 0,
    int BankId = 0,
    string SpecialCode = "",
    bool BankMismatchConfirmed = false,
    ChequeReceiptAttachment[]? Attachments = null);

/// <summary>
/// Data defaults to null when omitted.
/// </summary>
public sealed record ChequeReceiptAttachment(
    int Id,
    string Name,
    string Description,
    string? Data = null);

public sealed record ChequeReceiptPosting(
    int CustomerId,
    int ProjectId,
    int CurrencyId,
    decimal Amount,
    decimal ForeignAmount,
    decimal Rate,
    DateTime DueDate);
