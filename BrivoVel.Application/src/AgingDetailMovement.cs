/*
 * Holds one movement row of an aging detail: its dates, type, number, currency, and its full, open
 * and foreign amounts.
 */
namespace BrivoVel.Application;

public sealed record AgingDetailMovement(int Id, DateTime? Date, DateTime? Due, int Type, string TypeName,
    string Number, string Description, string Currency, decimal Amount, decimal OpenAmount,
    decimal ForeignAmount, decimal OpenForeignAmount, decimal Valor);
