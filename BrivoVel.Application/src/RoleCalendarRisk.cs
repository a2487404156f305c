/*
 * Holds account movements with optional due dates and amounts, and a maturity summary.
 */
namespace BrivoVel.Application
{
    public sealed record RiskMovement(int Id, DateTime? Due, decimal? Debit, decimal? Credit);

    public sealed record RiskMaturity(decimal Balance, decimal Overdue, DateTime OverdueDate, DateTime AverageDate);
}
