/*
 * Immutable record pairing a scoped, versioned id with bank and counter-account ids.
 */
namespace BrivoVel.Server
{
	internal sealed record CompanyCardAccountingCodes(int Id, string Scope, string Version, int BankAccountId, int CounterAccountId)
	{
	}
}
