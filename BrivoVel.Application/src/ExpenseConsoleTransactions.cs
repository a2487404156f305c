/*
 * Records for a monthly expense-console query: a year and month filter with optional category and
 * type lists, per-expense lines, and per-month comparison totals.
 */
namespace BrivoVel.Application;

public sealed record ExpenseConsoleFilter(int Year, int Month, string[]? Categories = null, string[]? Types = null);
public sealed record ExpenseConsoleLine(int Id, DateTime Date, string Number, string ServiceCode, string Service, string Category, string Type, string CustomerCode, string Customer, string Description, decimal Net, decimal Tax, decimal Gross);
public sealed record ExpenseConsoleMonth(int Month, decimal Current, decimal Previous, decimal? Change, bool Future);
