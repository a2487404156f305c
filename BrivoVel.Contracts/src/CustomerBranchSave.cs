/*
 * Values stays mutable after construction, and equality checks its reference, not entries.
 */
using System.Collections.Generic;

namespace BrivoVel.Contracts
{
	public sealed record CustomerBranchSave(
            int CustomerId,
            int Id,
            string Version,
            string Scope,
            Dictionary<string, string> Values
		);
}
