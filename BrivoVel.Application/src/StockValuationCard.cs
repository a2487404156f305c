/*
 * Immutable card with id, type, nullable costs and optional currency id.
 */
namespace BrivoVel.Application;

public sealed record StockValuationCard(int Id, short Type, decimal? Cost, decimal? CurrencyCost, int? Currency);
