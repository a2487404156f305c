/*
 * A currency's id and code, paired with a rate.
 */
namespace BrivoVel.Application;

public sealed record CustomerCurrencyDefinition(int Id, string Code, decimal Rate);
