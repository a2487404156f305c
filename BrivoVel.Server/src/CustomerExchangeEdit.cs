/*
 * Holds one per-customer, per-currency debit and credit edit with a description.
 */
namespace BrivoVel.Server;

internal sealed record CustomerExchangeEdit(int CustomerId,int CurrencyId,bool? Hidden,decimal Debit,decimal Credit,string Description);
