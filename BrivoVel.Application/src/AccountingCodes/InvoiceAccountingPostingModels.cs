/*
 * Defines an immutable posting-plan record and two exceptions that subclass ArgumentException, so
 * existing ArgumentException handlers also catch them.
 */
namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Record equality compares Lines by reference, not by its contents.
/// </summary>
public sealed record InvoicePostingPlan(
    string Description,
    string Warehouse,
    IReadOnlyList<DocumentAccountingProjection.MuhasebeFisDetayi> Lines);

public sealed class InvoicePostingAccountMissingException : ArgumentException
{
    public InvoicePostingAccountMissingException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

public sealed class InvoicePostingBalanceException : ArgumentException
{
    public InvoicePostingBalanceException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
