/*
 * Carries one posting line's amounts and identifiers as an immutable positional record compared by
 * value.
 */
namespace BrivoVel.Server;

internal sealed record CustomerVoucherPostingLine(
    int MovementId,
    int AccountId,
    int OppositeId,
    string Code,
    string Name,
    decimal Debit,
    decimal Credit,
    string Description,
    int ProjectId,
    int CurrencyId,
    decimal Rate,
    decimal ForeignAmount);
