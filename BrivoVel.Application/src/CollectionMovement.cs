/*
 * Immutable row for one account movement, with debit, credit, due date and currency details.
 */
namespace BrivoVel.Application;

public sealed record CollectionMovement(int Id, DateTime Date, DateTime? Due, decimal Debit, decimal Credit, string? Number, string? Description, string? Type, string? SalespersonCode, string? SalespersonName, string? Currency, decimal? ForeignAmount, decimal? Rate);
