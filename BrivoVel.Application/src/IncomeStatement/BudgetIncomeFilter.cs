/*
 * Carries income statement filter values; Validate throws ArgumentException when any value falls
 * outside its accepted range.
 */
namespace BrivoVel.Application.IncomeStatement;

public sealed record BudgetIncomeFilter(
    int Year,
    string[]? Categories,
    string[]? Warehouses,
    int Cost,
    int[]? Projects,
    bool AllProjects = true)
{
    /// <summary>
    /// Validation rules
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void Validate()
    {
        // Cost must be 0 or 1; arrays must be non-null, category and warehouse entries non-null
        // and at most 100 characters.
        if (Year < 1754 || Year > 9998 ||
            Cost < 0 || Cost > 1 ||
            Categories == null || Warehouses == null || Projects == null ||
            Categories.Concat(Warehouses).Any(s => s == null || s.Length > 100))
        {
            throw new ArgumentException("Gelir tablosu filtreleri geçersiz.");
        }
    }
}
