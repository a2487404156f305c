/*
 * Sealed record whose equality compares customer id, id, version and scope.
 */
namespace BrivoVel.Contracts
{
	public sealed record CustomerBankDelete(
		int CustomerId,
		int Id,
		string Version,
		string Scope
	);
}
