
/*
 * Holds one accounting movement with debit and credit amounts; its date may be null.
 */
namespace BrivoVel.Application;

public sealed record FlowMovement(
    int Id,
    int InvoiceId,
    int CustomerId,
    int Module,
    int SourceId,
    decimal Debit,
    decimal Credit,
    DateTime? Date);
