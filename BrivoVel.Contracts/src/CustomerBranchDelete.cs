/*
 * Sealed record of two ints and two strings, compared by value.
 */
namespace BrivoVel.Contracts
{
	public sealed record CustomerBranchDelete(
		int CustomerId,
		int Id,
                string Version,
                string Scope
        );
}
