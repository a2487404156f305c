/*
 * Carries a summary table, a detail table and warning text together.
 */
using System.Data;
namespace BrivoVel.Application
{
	public sealed record PersonnelDailyResult(
		DataTable Summary,
		DataTable Detail,
		string Warnings
	);
}
