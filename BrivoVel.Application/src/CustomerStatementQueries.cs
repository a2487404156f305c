/*
 * Carries a customer statement request (customer, date range, visibility, departments) and one
 * movement with amounts in base, transaction and report currency.
 */
namespace BrivoVel.Application;

public sealed record CustomerStatementFilter(
    int CustomerId,
    DateOnly From,
    DateOnly To,
    string Visibility = "all",
    string[]? Departments = null);

public sealed record CustomerStatementMovement(
    int Id,
    DateTime Date,
    string? Number,
    string Type,
    string? Description,
    decimal Debit,
    decimal Credit,
    string? Currency,
    decimal CurrencyDebit,
    decimal CurrencyCredit,
    decimal ReportDebit,
    decimal ReportCredit);
