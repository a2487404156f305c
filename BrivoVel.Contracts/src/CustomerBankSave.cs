/*
 * Sealed record; equality compares the Values dictionary by reference, not entries.
 */
using System.Collections.Generic;

namespace BrivoVel.Contracts
{
	public sealed record CustomerBankSave(
		int CustomerId,
		int Id,
		string Version,
		string Scope,
		Dictionary<string, string> Values
	);
}
