/*
 * Holds one journal line, with optional debit, credit and project values.
 */
namespace BrivoVel.Application.IncomeStatement;

public sealed record BudgetIncomeJournal(
    string Code,
    DateTime Date,
    decimal? Debit,
    decimal? Credit,
    decimal Amount,
    int? Project);
